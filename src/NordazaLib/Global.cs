/*
 * Fixed port numbers and product name and contact strings as compile-time constants; the tests use
 * both ports.
 */
namespace NordazaLib
{
    public class Global
    {
        public const int MY_PORT = 19005;
        public const int LOGIN_PORT = 19002;

        public const string NAME_VERSION = "Program v1.0";
        public const string NX_COMPANY = "Nordaza";
        public const string NX_HOMEPAGE = "www.nordaza.com";
        public const string NX_EMAIL = "support@nordaza.com";
    }
}

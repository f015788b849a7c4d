/*
 * Reads key=value settings from a file into one lazily created shared instance: a list of server
 * addresses and two on/off flags. Lines starting with # or lacking '=' are skipped, unknown keys
 * are ignored, and a later line for a key overwrites an earlier one. IsValid requires at least one
 * server, each a dotted IPv4 address. ToString renders the values under the file's own key names.
 */
using System.IO;
using System.Linq;

namespace NordazaLib
{
    public class Config
    {
        /// <summary>
        /// Built on the first GetInstance call and reused after that, so the file is read once per
        /// process.
        /// </summary>
        private static Config instance;

        /// <summary>
        /// Starts empty, so a missing file or an absent server_ip key leaves IsValid false rather
        /// than throwing on null.
        /// </summary>
        private string[] serverArr = new string[0];
        public bool excludeAdmin;
        public bool refreshSession;

        public static Config GetInstance()
        {
            if (instance == null)
            {
                instance = new Config(NxPath.CONF_FILE);
            }

            return instance;
        }

        private Config(string path)
        {
            // A missing file leaves no server, which IsValid reports.
            if (!File.Exists(path))
            {
                return;
            }

            foreach (string rawLine in File.ReadAllLines(path))
            {
                string line = rawLine.Trim();
                int eq = line.IndexOf('=');
                // The test runs after Trim, so indented comments are skipped too; blank lines have
                // no '=' and are also dropped.
                if (line.StartsWith("#") || eq < 0)
                {
                    continue;
                }

                string key = line.Substring(0, eq).Trim();
                // Only the first '=' splits the line, so a value may itself contain '='.
                string value = line.Substring(eq + 1).Trim();
                switch (key)
                {
                    case "server_ip":
                        serverArr = value.Split(new char[] { ' ', '\t' }, System.StringSplitOptions.RemoveEmptyEntries);
                        break;
                    case "exclude_admin":
                        // Only exactly "1" turns a flag on; "true" or "yes" leave it false.
                        excludeAdmin = value == "1";
                        break;
                    case "refresh_session":
                        refreshSession = value == "1";
                        break;
                }
            }
        }

        public string[] GetServerArr()
        {
            return serverArr;
        }

        public bool IsValid()
        {
            // All is true on an empty array, hence the length check first.
            return serverArr.Length > 0 && serverArr.All(Lib.IsValidIPv4);
        }

        public override string ToString()
        {
            return string.Format("Config, server_ip = {0}, exclude_admin = {1}, refresh_session = {2}.",
                string.Join(" ", serverArr), excludeAdmin ? 1 : 0, refreshSession ? 1 : 0);
        }
    }
}

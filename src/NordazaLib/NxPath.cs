/*
 * Builds every path from the application base folder, so the config, log and stop files sit next
 * to the executable whatever the working directory is. Static initializers run in textual order,
 * so LOG_PATH is set before LOG_FILENAME uses it.
 */
using System;
using System.IO;

namespace NordazaLib
{
    public class NxPath
    {
        public static readonly string CONF_FILE = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cfg.properties");
        public static readonly string LOG_PATH = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log");
        public static readonly string LOG_FILENAME = Path.Combine(LOG_PATH, "program.log");
        public static readonly string STOP_FILE = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "stop");
    }
}

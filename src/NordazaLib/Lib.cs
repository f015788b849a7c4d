/*
 * Static helpers. InitAll sends every log message to both the console and a file in the log folder
 * that rolls over daily. MD5Hash returns the lowercase hex digest of a string's UTF-8 bytes.
 * IsValidIPv4 checks dotted-quad form with each part at most 255. SockPrintLine opens a TCP
 * connection, writes one newline-terminated line and reports success as a bool.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Layout;

namespace NordazaLib
{
    public class Lib
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(Lib));

        public static void InitAll()
        {
            // Creates the log folder before the appender opens a file in it; this does nothing if
            // the folder already exists.
            Directory.CreateDirectory(NxPath.LOG_PATH);

            PatternLayout layout = new PatternLayout("%date %-5level %message%newline");
            // A past day's file is renamed to "program.log-yyyy-MM-dd", the name that old logs are pruned by.
            RollingFileAppender fileAppender = new RollingFileAppender
            {
                File = NxPath.LOG_FILENAME,
                AppendToFile = true,
                RollingStyle = RollingFileAppender.RollingMode.Date,
                DatePattern = "-yyyy-MM-dd",
                StaticLogFileName = true,
                Layout = layout,
            };
            // ActivateOptions applies the properties set above; without it the appender would not
            // open its output.
            fileAppender.ActivateOptions();
            ConsoleAppender consoleAppender = new ConsoleAppender { Layout = layout };
            consoleAppender.ActivateOptions();
            // Attaches both appenders to the root logger, so every logger, including the static
            // one here, writes to file and console.
            BasicConfigurator.Configure(fileAppender, consoleAppender);
        }

        public static string MD5Hash(string text)
        {
            using (MD5 md5 = MD5.Create())
            {
                byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(text));
                // "x2" gives two lowercase hex digits per byte, so the result is always 32
                // characters.
                return string.Concat(hash.Select(b => b.ToString("x2")));
            }
        }

        public static bool IsValidIPv4(string ip)
        {
            // \z anchors at the very end, so a trailing newline fails where $ would pass; null is
            // treated as empty and fails.
            Match m = Regex.Match(ip ?? "", @"^([0-9]{1,3})\.([0-9]{1,3})\.([0-9]{1,3})\.([0-9]{1,3})\z");
            return m.Success && m.Groups.Cast<Group>().Skip(1).All(g => int.Parse(g.Value) <= 255);
        }

        public static bool SockPrintLine(string host, int port, string line, int timeout)
        {
            // Callers run on bare threads, so a failure is logged and reported, never thrown.
            try
            {
                using (TcpClient client = new TcpClient())
                {
                    // Wait returns false if no connection is made within timeout milliseconds; a
                    // refused connection makes Wait throw instead, which the catch handles.
                    if (!client.ConnectAsync(host, port).Wait(timeout))
                    {
                        throw new TimeoutException("Connection timed out");
                    }

                    // The trailing newline ends the line for a line-reading receiver.
                    byte[] data = Encoding.UTF8.GetBytes(line + "\n");
                    client.GetStream().Write(data, 0, data.Length);
                }

                return true;
            }
            catch (Exception e)
            {
                // GetBaseException unwraps the AggregateException from Wait, so the log shows the
                // underlying socket error.
                log.ErrorFormat("Lib.SockPrintLine, Couldn't send to {0}:{1}, {2}.", host, port, e.GetBaseException().Message);
                return false;
            }
        }
    }
}

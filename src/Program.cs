/*
 * Runs a console agent that detects Windows logons and reports each user's IP and MD5 hash of the
 * lowercased name to every configured server. Two detector threads feed SendUname: one handles
 * Security log entries with ID 4624 through EventLogMonitor, and one polls "net session" output
 * every five seconds. SendUname suppresses a repeat of the same IP and name within one clock
 * minute through sentMap, and records the latest name per IP in ipMap; both maps are shared under
 * syncLock. An optional thread resends ipMap every minute, while the main loop checks a stop file
 * each second, clears the maps daily or when sentMap grows too large, and prunes old log files.
 */
using NordazaLib;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using log4net;

namespace main
{
    class Program
    {
        /// <summary>
        /// Config singleton; supplies the server list and the excludeAdmin and refreshSession
        /// switches read below.
        /// </summary>
        Config cfg;
        ILog log;

        /// <summary>
        /// Keys come from MakeSentKeyword and the value is always true, so only presence matters;
        /// _main clears it on a new day or above 100000 entries.
        /// </summary>
        private Dictionary<string, bool> sentMap = new Dictionary<string, bool>();
        /// <summary>
        /// Maps each IP to the last name sent for it, so a later user on the same IP replaces the
        /// earlier one; RefreshSession resends these pairs.
        /// </summary>
        private Dictionary<string, string> ipMap = new Dictionary<string, string>();

        /// <summary>
        /// Guards sentMap and ipMap, which the event callback, the net session thread, the refresh
        /// thread and the main loop all touch.
        /// </summary>
        private readonly object syncLock = new object();

        private string nspLogPath = "";

        public Program()
        {
            Lib.InitAll();
            cfg = Config.GetInstance();
            log = LogManager.GetLogger(typeof(Program));
            this.nspLogPath = Environment.SystemDirectory + "\\LogFiles";
        }

        private void StartMyServer()
        {
            try
            {
                // The listener only holds the loopback port: a second instance fails here, logs
                // and exits with -1, and every accepted client is closed at once.
                TcpListener myServerSocket = new TcpListener(System.Net.IPAddress.Loopback, Global.MY_PORT);
                myServerSocket.Start();
                while (true)
                {
                    TcpClient myClient = myServerSocket.AcceptTcpClient();
                    myClient.Close();
                }
            }
            catch (Exception)
            {
                log.Error("Program.StartMyServer, Couldn't start MyServer. There might be another instance running.");
                System.Environment.Exit(-1);
            }
        }

        /// <summary>
        /// The key ends with the current time to the minute (yyyyMMddHHmm), so a pair counts as
        /// sent only within the same clock minute; in the next minute the key differs and the pair
        /// is sent again.
        /// </summary>
        private string MakeSentKeyword(string ip, string uname)
        {
            return string.Format("{0},{1},{2}", ip, uname, DateTime.Now.ToString("yyyyMMddHHmm"));
        }

        private bool IsRecentlySent(string ip, string uname)
        {
            lock (syncLock)
            {
                return sentMap.ContainsKey(MakeSentKeyword(ip, uname));
            }
        }

        private void AddSentMap(string ip, string uname)
        {
            lock (syncLock)
            {
                // Both maps change under one lock, so the snapshot copies see them consistent with
                // each other.
                sentMap[MakeSentKeyword(ip, uname)] = true;
                ipMap[ip] = uname;
            }
        }

        private void _SendUname(string ip, string uname)
        {
            // Lowercasing before hashing makes "Bob" and "bob" produce the same hash, whichever
            // detector supplied the name.
            string unameHash = Lib.MD5Hash(uname.ToLower());
            string[] serverArr = cfg.GetServerArr();
            foreach (string server in serverArr)
            {
                // The same line of fixed command, IP and name hash goes to each server in the
                // configured order.
                string sendStr = string.Format("/LHU {0} {1}", ip, unameHash);
                log.Debug("Program._SendUname, " + sendStr);
                Lib.SockPrintLine(server, Global.LOGIN_PORT, sendStr, 2000);
            }
        }

        /// <summary>
        /// Returns false without sending when the pair was already sent this minute; otherwise
        /// sends to all servers and records the pair only afterwards.
        /// </summary>
        private bool SendUname(string ip, string uname)
        {
            if (IsRecentlySent(ip, uname))
            {
                log.DebugFormat("Program.SendUname, Already sent, uname = {0}.", uname);
                return false;
            }

            _SendUname(ip, uname);
            this.AddSentMap(ip, uname);
            return true;
        }

        /// <summary>
        /// Picks the file with the latest LastWriteTime matching the pattern; an empty match makes
        /// First throw, and that or any other error, such as a missing directory, yields "".
        /// </summary>
        private string GetLastModifiedFile(string path, string pattern)
        {
            DirectoryInfo filesNsp = new DirectoryInfo(path);
            try
            {
                return filesNsp.GetFiles(pattern)
                    .OrderByDescending(f => f.LastWriteTime).First().ToString();
            }
            catch (Exception)
            {
            }

            return "";
        }

        /// <summary>
        /// Builds a table from "Key: Value" lines. The split is on every colon and only the first
        /// two pieces are kept, so "a:b:c" stores "b" under "a", and a repeated key keeps its last
        /// value. StringDictionary ignores key case and returns null for an absent key.
        /// </summary>
        private StringDictionary ParseEventLogMessage(string text)
        {
            StringDictionary dict = new StringDictionary();
            string[] lines = text.Split('\n');
            foreach (string rawLine in lines)
            {
                string line = rawLine.Trim();
                if (line.Contains(":"))
                {
                    string[] sp = line.Split(new char[] { ':' });
                    dict[sp[0].Trim()] = sp[1].Trim();
                }
            }

            return dict;
        }

        private void ReadEventLog()
        {
            try
            {
                // The constructor only subscribes; entries arrive later on the event log's
                // notification thread, so this catch covers failures while opening the log, not
                // errors thrown inside the callback.
                new EventLogMonitor("Security", entry =>
                {
                    // 4624 is the Windows successful-logon event.
                    if (entry.InstanceId == 4624)
                    {
                        StringDictionary dict = this.ParseEventLogMessage(entry.Message);
                        string username = dict["Account Name"];
                        string ip = dict["Source Network Address"];
                        // Names ending in "$" are computer accounts; an address that fails the
                        // IPv4 check is skipped.
                        if (!username.EndsWith("$") && Lib.IsValidIPv4(ip))
                        {
                            log.InfoFormat("Program.ReadEventLog, A user detected, username = {0}, ip = {1}.", username, ip);

                            // The name is compared lowercased, as on the net session path.
                            if (cfg.excludeAdmin && username.ToLower() == "administrator")
                            {
                                log.Info("Program.ReadEventLog, We exclude admin.");
                                return;
                            }

                            log.InfoFormat("Program.ReadEventLog, Sending uname, uname = {0}, ip = {1}.", username, ip);
                            this.SendUname(ip, username);
                        }
                    }
                });
            }
            catch (Exception e)
            {
                log.Error("Program.ReadEventLog, Couldn't read event log, " + e.Message);
                Environment.Exit(-1);
            }

            // The detection happens in the callback, so this thread only idles to keep running.
            while (true)
            {
                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Runs "cmd /c net session" and returns its output with each line trimmed, joined by "\n"
        /// and trimmed as a whole. All output is read before WaitForExit, so a filled pipe cannot
        /// stall the child process.
        /// </summary>
        private string RunNetSession()
        {
            StringBuilder sb = new StringBuilder();

            using (Process p = new Process())
            {
                p.StartInfo.CreateNoWindow = true;
                p.StartInfo.RedirectStandardOutput = true;
                p.StartInfo.UseShellExecute = false;
                p.StartInfo.Arguments = "/c net session";
                p.StartInfo.FileName = Path.Combine(Environment.SystemDirectory, "cmd.exe");
                p.Start();
                string line;
                while ((line = p.StandardOutput.ReadLine()) != null)
                {
                    sb.Append(line.Trim()).Append("\n");
                }
                p.WaitForExit();
                return sb.ToString().Trim();
            }
        }

        /// <summary>
        /// Returns the first resolved address that passes the IPv4 check; if none does or the
        /// lookup throws, the input comes back unchanged and the caller's second IPv4 check drops
        /// it.
        /// </summary>
        private string HostnameToIp(string hostname)
        {
            try
            {
                IPAddress[] ips = Dns.GetHostAddresses(hostname);
                foreach (IPAddress ip in ips)
                {
                    string ipStr = ip.ToString();
                    if (Lib.IsValidIPv4(ipStr))
                    {
                        return ipStr;
                    }
                }

                return hostname;
            }
            catch (Exception)
            {
            }

            return hostname;
        }

        private void ReadNetSession()
        {
            while (true)
            {
                string output = this.RunNetSession();
                string[] lines = output.Split('\n');
                foreach (string rawLine in lines)
                {
                    string line = rawLine.Trim();
                    if (!line.Contains("session"))
                    {
                        string[] sp = Regex.Split(line, @"\s+");
                        if (sp.Length >= 2)
                        {
                            string ip = sp[0].Trim();
                            string uname = sp[1].Trim().ToLower();
                            if (ip.StartsWith(@"\") && !uname.EndsWith("$"))
                            {
                                ip = ip.Replace('\\', ' ').Trim();
                                if (!string.IsNullOrEmpty(ip))
                                {
                                    // An IPv6 client is only logged here; it still goes through
                                    // the lookup and the IPv4 check below.
                                    if (ip.Contains(":"))
                                    {
                                        log.InfoFormat("Program.ReadNetSession, IPv6 bypass for {0}.", ip);
                                    }

                                    if (!Lib.IsValidIPv4(ip))
                                    {
                                        ip = HostnameToIp(ip);
                                    }

                                    if (!Lib.IsValidIPv4(ip))
                                    {
                                        log.InfoFormat("Program.ReadNetSession, Not a valid IP address, {0}.", ip);
                                        // A value that is still not IPv4 is dropped here.
                                        continue;
                                    }

                                    // Unlike the event log path, this exclusion does not depend on
                                    // cfg.excludeAdmin.
                                    if (uname.ToLower() == "administrator")
                                    {
                                        log.InfoFormat("EventMon.readEvent, We exclude administrator, {0}.", ip);
                                    }
                                    else if (IsRecentlySent(ip, uname))
                                    {
                                        // This check only chooses the log message; SendUname
                                        // performs the same check again before sending.
                                        log.DebugFormat("Program.ReadNetSession, Found by 'net session', but already sent, {0} - {1}.", ip, uname);
                                    }
                                    else
                                    {
                                        log.InfoFormat("Program.ReadNetSession, Found by 'net session', {0} - {1}.", ip, uname);
                                        SendUname(ip, uname);
                                    }
                                }
                            }
                        }
                    }
                }

                Thread.Sleep(5 * 1000);  // five seconds                
            }
        }

        /// <summary>
        /// Copies the keys under the lock so the list can be walked while other threads keep
        /// writing.
        /// </summary>
        private List<string> copySentMapKeys()
        {
            List<string> keyList = new List<string>();

            lock (syncLock)
            {
                foreach (string key in sentMap.Keys)
                {
                    keyList.Add(key);
                }
            }

            return keyList;
        }

        /// <summary>
        /// The local ipMap hides the field; only the field is read, under the lock.
        /// </summary>
        private Dictionary<string, string> copyIpMap()
        {
            Dictionary<string, string> ipMap = new Dictionary<string, string>();

            lock (syncLock)
            {
                foreach (var kv in this.ipMap)
                {
                    ipMap[kv.Key] = kv.Value;
                }
            }

            return ipMap;
        }

        /// <summary>
        /// Every 60 seconds, resends each IP's last name to all servers without consulting or
        /// updating sentMap, so the minute dedup does not apply. It works on a snapshot so that
        /// network sends happen outside the lock, with 10 ms between entries.
        /// </summary>
        private void RefreshSession()
        {
            while (true)
            {
                Thread.Sleep(60 * 1000);  // 60 seconds

                Dictionary<string, string> ipMap = this.copyIpMap();
                foreach (var kv in ipMap)
                {
                    string ip = kv.Key;
                    string uname = kv.Value;

                    log.DebugFormat("Program.RefreshSession, ip = {0}, uname = {1}.", ip, uname);
                    this._SendUname(ip, uname);
                    Thread.Sleep(10);
                }
            }
        }

        /// <summary>
        /// Deletes files in NxPath.LOG_PATH older than ten days. For a name containing "-",
        /// NxPath.LOG_FILENAME followed by "-" is removed from the path and the rest is compared as
        /// text with the cutoff in yyyy-MM-dd form. Since that form sorts like the date, a
        /// remainder starting with an earlier date compares lower and the file is deleted. Names
        /// without "-" are never touched.
        /// </summary>
        private void deleteOldLogFiles()
        {
            string dateStr;
            DateTime dt = DateTime.Now;
            dt = dt.AddDays(-10);

            dateStr = dt.ToString("yyyy-MM-dd");

            string[] fileList = Directory.GetFiles(NxPath.LOG_PATH);

            foreach (string file in fileList)
            {
                if (Path.GetFileName(file).Contains("-"))
                {
                    string token = file.Replace(NxPath.LOG_FILENAME + "-", "");

                    if (token.CompareTo(dateStr) < 0)
                    {
                        log.InfoFormat("Program.deleteOldLogFiles, Deleting file, {0}.", file);
                        File.Delete(file);
                    }

                }
            }
        }

        private void _main()
        {
            // Exits with -1 before any thread starts when the config is invalid.
            if (!cfg.IsValid())
            {
                log.Error("Program._main, Invalid config value!");
                Environment.Exit(-1);
            }

            System.Console.WriteLine("*********************************************************************");
            System.Console.WriteLine(Global.NAME_VERSION);
            System.Console.WriteLine("  Company : " + Global.NX_COMPANY);
            System.Console.WriteLine("  Homepage : " + Global.NX_HOMEPAGE);
            System.Console.WriteLine("  Email : " + Global.NX_EMAIL);
            System.Console.WriteLine("*********************************************************************");

            log.InfoFormat("Program._main, Starting {0}.", Global.NAME_VERSION);

            // stop file

            if (File.Exists(NxPath.STOP_FILE))        // 시작과 동시에 stop file이 남아 있으면 무조건 삭제한다.
            {
                log.Info("Program._main, Stop file found at startup. We delete the file.");
                File.Delete(NxPath.STOP_FILE);
            }

            deleteOldLogFiles();

            log.Info(cfg.ToString());

            // These threads are foreground threads, so the process keeps running until one of the
            // Environment.Exit calls.
            new Thread(StartMyServer).Start();
            log.InfoFormat("Program._main, MyServer started. Port = {0}.", Global.MY_PORT);

            new Thread(ReadEventLog).Start();
            log.Info("Program._main, ReadEventLog started.");

            new Thread(ReadNetSession).Start();
            log.Info("Program._main, ReadNetSession started.");

            if (cfg.refreshSession)
            {
                new Thread(RefreshSession).Start();
                log.Info("Program._main, RefreshSession started.");
            }

            // Incremented once per loop pass of about one second. The first cleanup runs on pass
            // 62, when count reaches 61, and later ones every 61 passes, since count restarts at
            // 1.
            int count = 0;

            // til = time inside loop
            string maxTil = DateTime.Now.ToString("yyyyMMdd");

            while (true)
            {
                // stop file

                System.Threading.Thread.Sleep(1 * 1000);  //     1 sec

                if (File.Exists(NxPath.STOP_FILE))
                {
                    log.Info("Program._main, Stop file found. We are closing.");
                    File.Delete(NxPath.STOP_FILE);
                    // The stop file is removed before exiting, so it does not stop the next start.
                    Environment.Exit(-1);
                }

                // new day

                string currentTil = DateTime.Now.ToString("yyyyMMdd");
                // Clearing ipMap as well stops RefreshSession from resending the previous day's
                // users.
                if (maxTil != currentTil)
                {
                    log.Info("Program._main, Clear out sentMap. - " + currentTil);

                    lock (syncLock)
                    {
                        sentMap.Clear();
                        ipMap.Clear();
                    }

                    maxTil = currentTil;
                }

                // Caps memory; after a clear, any pair may be sent again on its next detection.
                if (sentMap.Count > 100000)
                {
                    log.Info("Program._main, Clear out sentMap by its size. - " + sentMap.Count);
                    lock (syncLock)
                    {
                        sentMap.Clear();
                        ipMap.Clear();
                    }
                }

                if (count > 60)  // per 1 minute
                {
                    deleteOldLogFiles();
                    count = 0;
                }

                count++;
            }
        }

        public void startMain()
        {
            _main();
        }

        static void Main(string[] args)
        {
            new Program().startMain();
        }

        /// <summary>
        /// Wraps an EventLog with EnableRaisingEvents on and forwards each written entry to
        /// HandleWrite; an entry arriving with no handler set throws on the notification thread.
        /// </summary>
        private class EventLogMonitor
        {
            private readonly EventLog eventLog;

            public Action<EventLogEntry> HandleWrite { get; set; }

            public EventLogMonitor(string logName, Action<EventLogEntry> handleWrite = null)
            {
                if (logName == null)
                {
                    throw new ArgumentNullException(nameof(logName));
                }

                // The pattern matches only a non-null delegate, so passing null leaves HandleWrite
                // unset.
                if (handleWrite is Action<EventLogEntry> action)
                {
                    this.HandleWrite += action;
                }

                this.eventLog = new EventLog(logName)
                {
                    EnableRaisingEvents = true,
                };

                this.eventLog.EntryWritten += this.OnEntryWritten;
            }

            private void OnEntryWritten(object source, EntryWrittenEventArgs e)
            {
                if (this.HandleWrite == null)
                {
                    throw new InvalidOperationException($@"Event log entry has been written but {nameof(this.HandleWrite)} has not been defined.");
                }

                this.HandleWrite(e.Entry);
            }
        }
    }
}

/*
 * Runs main.exe under mono as a separate process and checks its behaviour from outside. It watches
 * a TCP listener on the login port, the captured console output, the stop file, the log files, and
 * a Security event log redirected to a temp folder. Start writes the config and sessions file and
 * launches the program. Each test then waits for output text or for lines taken by NextLine. xUnit
 * builds a new instance per test, so the constructor and Dispose wrap each test with a fresh
 * listener and temp folder, and kill any program still running.
 */
using NordazaLib;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace tests
{
    // The program binds fixed ports, so every test stays in this one class and they run one
    // after another. Each starts main.exe as a user does, from the folder it was built to.
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// Expected hashes that follow the address in each sent line; they are compared verbatim,
        /// not computed here.
        /// </summary>
        private const string CAROL = "a9a0198010a6073db96434f6cc5f22a8";
        private const string DAVE = "1610838743cc90e3e4fdda748282d9b8";
        private const string ALICE = "6384e2b2184bcbf58eccf10ca7a6563c";

        private static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// A random folder per test instance holding the event log and the sessions file, deleted
        /// in Dispose.
        /// </summary>
        private readonly string temp = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly List<Process> started = new List<Process>();
        /// <summary>
        /// The stdout and stderr handlers append here from reader threads, so every access locks
        /// it.
        /// </summary>
        private readonly StringBuilder output = new StringBuilder();
        // Plays the servers that receive the lines.
        private readonly TcpListener server = new TcpListener(IPAddress.Loopback, Global.LOGIN_PORT);

        public ProgramTests()
        {
            Directory.CreateDirectory(temp);
            // The Security log of this process and of the programs it starts.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + temp);
            // Removed so a stop file left by another test doesn't change this run; File.Delete
            // does not throw when the file is absent.
            File.Delete(NxPath.STOP_FILE);
            // The listener starts before any program starts, so the program's first connection is
            // not refused.
            server.Start();
        }

        public void Dispose()
        {
            foreach (Process p in started)
            {
                if (!p.HasExited)
                {
                    // Kill is followed by WaitForExit, so the ports and files are released before
                    // the next test starts.
                    p.Kill();
                }

                p.WaitForExit();
            }

            server.Stop();
            Directory.Delete(temp, true);
        }

        private static string Cfg(int refreshSession = 0)
        {
            // One loopback server with admin excluded; the refresh flag defaults to 0.
            return "server_ip = 127.0.0.1\nexclude_admin = 1\nrefresh_session = " + refreshSession + "\n";
        }

        private Process Start(string cfg, string sessions = "")
        {
            // The test process and main.exe share the same base folder, so this is the file the
            // program reads.
            File.WriteAllText(NxPath.CONF_FILE, cfg);
            string sessionsFile = Path.Combine(temp, "sessions.txt");
            File.WriteAllText(sessionsFile, sessions);

            ProcessStartInfo info = new ProcessStartInfo("mono", "main.exe")
            {
                WorkingDirectory = Dir,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            // Puts a stubs folder first on PATH, so executables looked up by name are found there
            // before system ones.
            info.EnvironmentVariables["PATH"] = Path.GetFullPath(Path.Combine(Dir, "../../../../stubs")) + ":" + info.EnvironmentVariables["PATH"];
            // The sessions contents hold one "address name" pair per line, as the first test
            // shows.
            info.EnvironmentVariables["NET_SESSIONS"] = sessionsFile;

            Process p = new Process { StartInfo = info };
            // Lines from both streams are interleaved in one buffer; the null Data raised at
            // stream end appends an empty line.
            DataReceivedEventHandler collect = (s, e) => { lock (output) { output.AppendLine(e.Data); } };
            p.OutputDataReceived += collect;
            p.ErrorDataReceived += collect;
            p.Start();
            started.Add(p);
            // Async reading may only begin after Start.
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            return p;
        }

        private string Output
        {
            get { lock (output) { return output.ToString(); } }
        }

        private static void WaitFor(Func<bool> done, string what)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (!done())
            {
                // Fails the test after 20 s of polling every 50 ms.
                Assert.True(sw.ElapsedMilliseconds < 20000, "Timed out waiting for " + what);
                Thread.Sleep(50);
            }
        }

        private void WaitFor(string text)
        {
            WaitFor(() => Output.Contains(text), text);
        }

        private static int ExitCode(Process p)
        {
            Assert.True(p.WaitForExit(20000), "The program did not exit");
            // The timed WaitForExit can return before the async output handlers finish; the
            // untimed call waits for them, so Output is complete.
            p.WaitForExit();
            return p.ExitCode;
        }

        // The next line a server gets, or null when none comes within ms.
        private string NextLine(int ms)
        {
            Stopwatch sw = Stopwatch.StartNew();
            // Polling Pending avoids blocking in AcceptTcpClient, so an absent line yields null;
            // each line arrives on its own connection.
            while (!server.Pending())
            {
                if (sw.ElapsedMilliseconds > ms)
                {
                    return null;
                }

                Thread.Sleep(50);
            }

            using (TcpClient client = server.AcceptTcpClient())
            using (StreamReader reader = new StreamReader(client.GetStream()))
            {
                // Reads only the first line; the connection is then closed.
                return reader.ReadLine();
            }
        }

        private static void Logon(string user, string ip)
        {
            // With MONO_EVENTLOG_TYPE set in the constructor, this writes to the file-based log
            // under temp, which started programs inherit.
            using (EventLog log = new EventLog("Security", ".", "Microsoft-Windows-Security-Auditing"))
            {
                // The text carries the account name and source address fields of a logon entry,
                // with ID 4624 and the success-audit type.
                log.WriteEntry("An account was successfully logged on.\n\nNew Logon:\n\tAccount Name:\t\t" + user
                    + "\n\nNetwork Information:\n\tSource Network Address:\t" + ip + "\n", EventLogEntryType.SuccessAudit, 4624);
            }
        }

        [Fact]
        public void NetSessionClientsAreSentOnceAMinute()
        {
            // A pair counts as sent within one clock minute, so the test keeps within one.
            if (DateTime.Now.Second > 45)
            {
                // For example, at second 50 it sleeps 11 s, landing around second 1 of the next
                // minute.
                Thread.Sleep((61 - DateTime.Now.Second) * 1000);
            }

            // The first server is down; the next one still gets every line.
            Start(Cfg().Replace("127.0.0.1", "127.0.0.2 127.0.0.1"), "10.0.0.7 Carol\nlocalhost dave\n10.0.0.8 administrator\n");
            // The administrator line is expected never to arrive, since Cfg sets exclude_admin =
            // 1.
            Assert.Equal("/LHU 10.0.0.7 " + CAROL, NextLine(20000));
            // The host "localhost" is sent as 127.0.0.1.
            Assert.Equal("/LHU 127.0.0.1 " + DAVE, NextLine(5000));
            WaitFor("already sent, 127.0.0.1 - dave");
            // After the program logs that it skipped a repeat, no further line may arrive.
            Assert.Null(NextLine(1000));
        }

        [Fact]
        public void StopFileEndsTheProgram()
        {
            // A stop file present at startup is removed and logged, and the program keeps running.
            File.WriteAllText(NxPath.STOP_FILE, "");
            Process p = Start(Cfg());
            WaitFor("Stop file found at startup");
            Assert.False(File.Exists(NxPath.STOP_FILE));
            Thread.Sleep(2000);
            Assert.False(p.HasExited);

            File.WriteAllText(NxPath.STOP_FILE, "");
            // A stop file that appears later ends the program with exit code 255 and is removed.
            Assert.Equal(255, ExitCode(p));
            Assert.False(File.Exists(NxPath.STOP_FILE));
        }

        [Fact]
        public void SecondInstanceExits()
        {
            Start(Cfg());
            // Polls until the first instance accepts on MY_PORT, so the second start finds the
            // port taken.
            WaitFor(() =>
            {
                try
                {
                    using (new TcpClient("127.0.0.1", Global.MY_PORT))
                    {
                        return true;
                    }
                }
                catch (SocketException)
                {
                    return false;
                }
            }, "the first instance's port");

            Assert.Equal(255, ExitCode(Start(Cfg())));
            Assert.Contains("Couldn't start MyServer", Output);
        }

        [Fact]
        public void InvalidServerIpExits()
        {
            // Only server_ip is given and it is not an address; the missing flags would simply
            // default to false.
            Assert.Equal(255, ExitCode(Start("server_ip = not-an-ip\n")));
            Assert.Contains("Invalid config value!", Output);
        }

        [Fact]
        public void LogFilesOlderThanTenDaysAreDeleted()
        {
            Directory.CreateDirectory(NxPath.LOG_PATH);
            // Names follow the rolled "-yyyy-MM-dd" pattern; the 11-day-old file should be deleted
            // and the 1-day-old one kept.
            string old = NxPath.LOG_FILENAME + "-" + DateTime.Now.AddDays(-11).ToString("yyyy-MM-dd");
            string recent = NxPath.LOG_FILENAME + "-" + DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd");
            File.WriteAllText(old, "");
            File.WriteAllText(recent, "");

            Start(Cfg());
            // Startup reaching this message means pruning has already run.
            WaitFor("MyServer started");
            Assert.False(File.Exists(old));
            Assert.True(File.Exists(recent));
            // The folder's path holds a "-" (tests.csproj); the log being written stays.
            Assert.True(File.Exists(NxPath.LOG_FILENAME));
            // The log folder is shared, not under temp, so the test removes its own file.
            File.Delete(recent);
        }

        [Fact]
        public void EventLogLogonIsSent()
        {
            Start(Cfg());
            WaitFor("ReadNetSession started");
            // Entries written before the program watches the log are not raised to it.
            Thread.Sleep(2000);

            // The machine account, the administrator and the "-" address are each expected to be
            // skipped; only the last entry is sent.
            Logon("WS01$", "10.1.2.4");
            Logon("Administrator", "10.1.2.5");
            Logon("bob", "-");
            Logon("Alice", "10.1.2.3");
            Assert.Equal("/LHU 10.1.2.3 " + ALICE, NextLine(20000));
            Assert.Null(NextLine(1000));
        }

        [Fact]
        public void KnownPairIsSentAgainEachMinute()
        {
            Start(Cfg(refreshSession: 1));
            WaitFor("RefreshSession started");
            Thread.Sleep(2000);

            Logon("Alice", "10.1.2.3");
            Assert.Equal("/LHU 10.1.2.3 " + ALICE, NextLine(20000));
            // Nothing comes in the next 30 s, then the same line returns within 40 s, about a
            // minute after the first.
            Assert.Null(NextLine(30000));
            Assert.Equal("/LHU 10.1.2.3 " + ALICE, NextLine(40000));
        }
    }
}

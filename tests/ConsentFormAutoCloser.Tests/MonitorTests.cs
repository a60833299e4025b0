/*
 * Integration tests that launch the built monitor executable as a separate process and judge it
 * only by what it prints, what it writes to its log and whether the watched program exits. Each
 * test instance gets its own temp folder, random process name and random loopback address, so
 * tests never see each other's programs or connections. A TcpListener on that address receives the
 * connections the monitor is meant to notice. Most waits poll the log file through WaitFor, since
 * the monitor runs asynchronously. Dispose kills every started process, closes sockets and the
 * listener, and deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

// -Stop ends every monitor on the machine, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ConsentFormAutoCloser.Tests
{
    /// <summary>
    /// Starts the built ConsentFormAutoCloser as a user does, with a config, log, watched program
    /// and loopback target address of each test's own, and reads what it prints and logs.
    /// </summary>
    public class MonitorTests : IDisposable
    {
        /// <summary>
        /// The program under test is expected beside the test assembly, launched by this path
        /// without an extension.
        /// </summary>
        private static readonly string Exe = Path.Combine(AppContext.BaseDirectory, "ConsentFormAutoCloser");
        /// <summary>
        /// StartMonitor counts occurrences of this start text, so it can spot a fresh start even
        /// when the log already holds earlier ones.
        /// </summary>
        private const string StartLine = "自動關閉原生監控服務已啟動";

        private readonly string _dir = Directory.CreateTempSubdirectory("cfac-test-").FullName;
        /// <summary>
        /// The name is "cf" plus the first 8 hex digits of a new GUID, such as cf3fa1b2c4, giving
        /// each test its own program to watch.
        /// </summary>
        private readonly string _processName = "cf" + Guid.NewGuid().ToString("N").Substring(0, 8);
        private readonly string _targetIp = "127.0." + new Random().Next(1, 250) + "." + new Random().Next(2, 250);
        private readonly List<Process> _started = new List<Process>();
        private readonly List<IDisposable> _sockets = new List<IDisposable>();
        /// <summary>
        /// Created by the first Connect and shared by every later connection in the same test.
        /// </summary>
        private TcpListener _listener;

        private string LogFile { get { return Path.Combine(_dir, "monitor.log"); } }

        public void Dispose()
        {
            foreach (Process p in _started)
            {
                // Errors are swallowed so one failing process cannot stop cleanup of the others,
                // the sockets and the folder; already exited processes are only waited on.
                try { if (!p.HasExited) p.Kill(); p.WaitForExit(10000); } catch { }
                p.Dispose();
            }
            foreach (IDisposable s in _sockets) s.Dispose();
            if (_listener != null) _listener.Stop();
            try { Directory.Delete(_dir, true); } catch { }
        }

        /// <summary>Writes a config whose TargetHost does not resolve, with the given extra keys.</summary>
        private string WriteConfig(string extra)
        {
            string path = Path.Combine(_dir, "config.json");
            // Extra keys come first and get a trailing comma only when non-empty, so
            // WriteConfig("") still yields valid JSON. A key passed in extra that is also one of
            // the fixed keys appears twice, the fixed value last. Each call overwrites config.json
            // in the test folder.
            File.WriteAllText(path, "{ " + extra + (extra.Length > 0 ? ", " : "") +
                "\"TargetHost\": \"nowhere.invalid\", \"TargetIp\": \"" + _targetIp + "\", \"ProcessName\": \"" + _processName +
                "\", \"CheckIntervalMilliseconds\": 100, \"GracefulWaitSeconds\": 1, \"LogFile\": \"" + LogFile + "\" }");
            return path;
        }

        private Process Start(string file, params string[] args)
        {
            // Output is redirected so Run can read it; the working directory is the test folder,
            // which the overflow test checks stays free of the default log.
            ProcessStartInfo psi = new ProcessStartInfo(file, args) { WorkingDirectory = _dir, RedirectStandardOutput = true };
            Process p = Process.Start(psi);
            // Recording every process lets Dispose end it even when an assertion fails first.
            _started.Add(p);
            return p;
        }

        /// <summary>Runs the program to its end and returns what it printed.</summary>
        private string Run(params string[] args)
        {
            Process p = Start(Exe, args);
            // Output is read asynchronously before waiting so a full pipe cannot block the child
            // and make WaitForExit time out.
            System.Threading.Tasks.Task<string> output = p.StandardOutput.ReadToEndAsync();
            Assert.True(p.WaitForExit(60000), "the program did not exit");
            return output.Result;
        }

        /// <summary>Starts a monitor and waits for its start line.</summary>
        private Process StartMonitor(params string[] args)
        {
            // If the log already holds one start line from an earlier monitor, starts is 1 and the
            // wait lasts until a second appears.
            int starts = Count(ReadLog(), StartLine);
            Process monitor = Start(Exe, args);
            WaitFor(() => Count(ReadLog(), StartLine) > starts, "the monitor's start line");
            return monitor;
        }

        /// <summary>The watched program: a copy of sleep under this test's ProcessName.</summary>
        private Process StartWatched()
        {
            string path = Path.Combine(_dir, _processName);
            // The copy is made once per test and reused by later calls.
            if (!File.Exists(path)) File.Copy("/bin/sleep", path);
            // Sleeping 600 seconds outlasts every wait here, so the program ends only when closed
            // by the monitor or by Dispose.
            return Start(path, "600");
        }

        private TcpClient Connect()
        {
            if (_listener == null)
            {
                // Port 0 lets the system pick a free port; clients connect to LocalEndpoint, which
                // holds the real port. Connections complete through the listen backlog without the
                // test accepting them.
                _listener = new TcpListener(IPAddress.Parse(_targetIp), 0);
                _listener.Start();
            }
            // IPv4 is forced to match the 127.x address; each client stays open in _sockets, so
            // its connection lasts until Dispose.
            TcpClient client = new TcpClient(AddressFamily.InterNetwork);
            _sockets.Add(client);
            client.Connect(_listener.LocalEndpoint as IPEndPoint);
            return client;
        }

        private string ReadLog()
        {
            // A missing, locked or unreadable log counts as empty, so polling simply tries again.
            try { return File.ReadAllText(LogFile); } catch (IOException) { return ""; }
        }

        private static int Count(string text, string part)
        {
            // Splitting on the whole string yields one more piece than there are matches: "aXbXc"
            // split on "X" gives 3 pieces, so 2.
            return text.Split(part).Length - 1;
        }

        private static void WaitFor(Func<bool> condition, string what)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (!condition())
            {
                // Polls every 100 ms and fails the test after 60 seconds, naming what was awaited.
                Assert.True(sw.Elapsed < TimeSpan.FromSeconds(60), "timed out waiting for " + what);
                Thread.Sleep(100);
            }
        }

        private static int LocalPort(TcpClient client)
        {
            // The local port tells apart which client connection the monitor logged.
            return ((IPEndPoint)client.Client.LocalEndPoint).Port;
        }

        [Fact]
        public void NewConnectionStartsCountdownRefreshesItAndClosesProgram()
        {
            // A connection opened before the monitor starts belongs to its baseline and must not
            // trigger a countdown.
            TcpClient before = Connect();
            StartMonitor("-ConfigFile", WriteConfig("\"WebDelaySeconds\": 5"), "-NoMutex");
            // A few idle ticks take the baseline with the connection that is already open.
            Thread.Sleep(1000);
            Process watched = StartWatched();
            // Waits until the log counts the single pre-existing connection before opening a new
            // one.
            WaitFor(() => ReadLog().Contains("連線: 1 個"), "the baseline snapshot");

            TcpClient first = Connect();
            // Seeing 4 seconds left shows the 5-second countdown is ticking.
            WaitFor(() => ReadLog().Contains("[COUNTDOWN] 剩餘 4 秒"), "the countdown");
            string log = ReadLog();
            // The trailing comma keeps port 4000 from matching inside 40001.
            Assert.Contains("本地埠: " + LocalPort(first) + ",", log);
            Assert.DoesNotContain("本地埠: " + LocalPort(before) + ",", log);
            Assert.Contains("[TRIGGER] 開始執行 5 秒關閉倒數", log);

            // A further new connection during the countdown should restart it from the full 5
            // seconds.
            Connect();
            WaitFor(() => ReadLog().Contains("[REFRESH]"), "REFRESH");
            WaitFor(() => ReadLog().Contains("[SUCCESS]"), "SUCCESS");
            log = ReadLog();
            // Only text after the first refresh is checked, so the countdown lines from before it
            // cannot satisfy these assertions.
            string afterRefresh = log.Substring(log.IndexOf("[REFRESH]"));
            Assert.Contains("[COUNTDOWN] 剩餘 5 秒", afterRefresh);
            Assert.Contains("[ACTION] 倒數 5 秒已結束", afterRefresh);
            Assert.True(watched.WaitForExit(60000));
        }

        [Fact]
        public void WithoutSigningPageFallbackClosesProgram()
        {
            // No connection is opened, so only the 1-second fallback can close the program, and no
            // trigger line may appear.
            Process watched = StartWatched();
            StartMonitor("-ConfigFile", WriteConfig("\"FallbackTimeoutSeconds\": 1"), "-NoMutex");
            WaitFor(() => ReadLog().Contains("[SUCCESS]"), "SUCCESS");
            Assert.Contains("[TIMEOUT] " + _processName + ".exe 開啟已滿保底時間 1 秒", ReadLog());
            Assert.DoesNotContain("[TRIGGER]", ReadLog());
            Assert.True(watched.WaitForExit(60000));
        }

        [Fact]
        public void SecondStartWithSameMutexExitsButNoMutexRunsBeside()
        {
            string config = WriteConfig("");
            // A fresh mutex name keeps this test clear of any other monitor on the machine.
            string mutex = "cfac-test-" + Guid.NewGuid().ToString("N");
            StartMonitor("-ConfigFile", config, "-MutexName", mutex);

            // Run waits for the interactive second start to exit and returns its warning.
            Assert.Contains("[WARNING] ConsentFormAutoCloser 已經在執行中", Run("-Interactive", "-ConfigFile", config, "-MutexName", mutex));

            // -NoMutex skips the check, so this monitor keeps running beside the first.
            Process beside = StartMonitor("-ConfigFile", config, "-NoMutex");
            Assert.False(beside.HasExited);
        }

        [Fact]
        public void StopEndsRunningMonitorAndSaysWhenNoneRuns()
        {
            string config = WriteConfig("");
            Process monitor = StartMonitor("-ConfigFile", config, "-NoMutex");

            // The first -Stop must name the running monitor by its PID; the second, with none
            // left, reports that nothing runs.
            Assert.Contains("[成功] 已停止監控程序 ConsentFormAutoCloser.exe (PID: " + monitor.Id + ")", Run("-Stop", "-ConfigFile", config));
            Assert.True(monitor.WaitForExit(60000));
            Assert.Contains("[資訊] 目前沒有執行中的 ConsentFormAutoCloser.exe 程序。", Run("-Stop", "-ConfigFile", config));
        }

        [Fact]
        public void StatusReportsMonitorProgramConnectionAndLogTail()
        {
            // With a 600-second web delay and a 0 fallback, the test expects the watched program
            // still running when status is read.
            string config = WriteConfig("\"WebDelaySeconds\": 600, \"FallbackTimeoutSeconds\": 0");
            Process watched = StartWatched();
            Process monitor = StartMonitor("-ConfigFile", config, "-NoMutex");
            TcpClient client = Connect();

            string status = Run("-Status", "-ConfigFile", config);
            Assert.Contains("[監控狀態] 正在背景執行中 (NORMAL)", status);
            Assert.Contains("- PID: " + monitor.Id + " |", status);
            Assert.Contains("[同意書系統] 偵測到 " + _processName + ".exe 執行中 (RUNNING)", status);
            Assert.Contains("[伺服器連線] 偵測到與 " + _targetIp + " 之活躍連線 (CONNECTED)", status);
            Assert.Contains("本地埠: " + LocalPort(client) + " -> 遠端: " + _targetIp, status);

            // With both processes killed, the log is replaced by 20 numbered lines to test the
            // status tail.
            monitor.Kill();
            watched.Kill();
            Assert.True(monitor.WaitForExit(60000) && watched.WaitForExit(60000));
            string[] lines = new string[20];
            for (int i = 0; i < lines.Length; i++) lines[i] = "log line " + (i + 1) + ".";
            File.WriteAllLines(LogFile, lines);

            status = Run("-Status", "-ConfigFile", config);
            Assert.Contains("[監控狀態] 未在執行中 (STOPPED)", status);
            Assert.Contains("[同意書系統] " + _processName + ".exe 目前未開啟 (IDLE)", status);
            Assert.Contains("log line 6.", status);
            Assert.Contains("log line 20.", status);
            Assert.DoesNotContain("log line 5.", status);
        }

        [Fact]
        public void RelativeConfigFileIsReadFromExeFolderAndIntOverflowLeavesLaterDefaults()
        {
            string relative = "cfac-test-" + _processName + ".json";
            // A relative -ConfigFile is looked up in the exe folder, so the config is moved there
            // under a unique name and removed even if the assertion fails.
            File.Move(WriteConfig(""), Path.Combine(AppContext.BaseDirectory, relative));
            try { Assert.Contains("[同意書系統] " + _processName + ".exe 目前未開啟 (IDLE)", Run("-Status", "-ConfigFile", relative)); }
            finally { File.Delete(Path.Combine(AppContext.BaseDirectory, relative)); }

            // CheckIntervalMilliseconds is read after ProcessName and before LogFile.
            string config = WriteConfig("\"CheckIntervalMilliseconds\": 99999999999");
            string exeFolderLog = Path.Combine(AppContext.BaseDirectory, "ConsentFormAutoCloser.log");
            // Deleting the default log first means its later content comes only from this run.
            File.Delete(exeFolderLog);
            string status = Run("-Status", "-ConfigFile", config);
            // ProcessName, read before the overflowing value, is still applied, while LogFile
            // falls back to the default name.
            Assert.Contains("[同意書系統] " + _processName + ".exe 目前未開啟 (IDLE)", status);
            Assert.Contains("最近日誌 (ConsentFormAutoCloser.log)", status);
            Assert.Contains("[WARN] 解析設定檔失敗，使用預設值", status);
            Assert.False(File.Exists(LogFile));
            // The default log is then kept in the exe folder, not the working directory.
            Assert.False(File.Exists(Path.Combine(_dir, "ConsentFormAutoCloser.log")));
            Assert.Contains("解析設定檔失敗", File.ReadAllText(exeFolderLog));
        }

        [Fact]
        public void OversizedLogIsRenamedToBakAndNewOneStarted()
        {
            // A 2000-byte log is over the 1000-byte limit, so the monitor should rotate it when it
            // starts.
            File.WriteAllText(LogFile, new string('x', 2000));
            StartMonitor("-ConfigFile", WriteConfig("\"MaxLogSizeBytes\": 1000"), "-NoMutex");
            // StartMonitor already waited for the start line in the new log, so the rotation has
            // happened by now.
            string[] backups = Directory.GetFiles(_dir, "monitor.log.*.bak");
            Assert.Single(backups);
            Assert.Equal(new string('x', 2000), File.ReadAllText(backups[0]));
            Assert.DoesNotContain("x", ReadLog());
        }
    }
}

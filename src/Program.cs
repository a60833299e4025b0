/*
 * Watches for a configured process and closes it some time after a signing page appears. A page
 * counts as open when there is a new TCP connection to the target server's addresses, or a window
 * whose title matches "SelfieSign|signDoc". Main reads the flags, may attach a console, and loads
 * the config, which also fills the shared _targetIps list; it then stops other instances, prints
 * status, or runs the monitor loop under a named mutex. While the process is absent, the loop
 * keeps a fresh snapshot of matching connections and windows, so pages already open do not trigger
 * a close. Each new detection restarts a countdown, and a fallback timeout closes the process when
 * nothing is detected.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using System.Threading;

namespace ConsentFormAutoCloser
{
    public class Program
    {
        /// <summary>
        /// Win32 values for GetStdHandle, CreateFile (write access, shared writes, open an existing
        /// device) and AttachConsole, where -1 selects the parent process's console.
        /// </summary>
        private const int STD_OUTPUT_HANDLE = -11;
        private const int STD_ERROR_HANDLE  = -12;
        private const uint GENERIC_WRITE    = 0x40000000;
        private const uint FILE_SHARE_WRITE = 0x2;
        private const uint OPEN_EXISTING    = 0x3;
        private const int ATTACH_PARENT_PROCESS = -1;

        /// <summary>
        /// TrimMemory passes -1 for both sizes, which asks Windows to trim as many pages as it can
        /// from the process working set.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        private static extern bool SetProcessWorkingSetSize(IntPtr hProcess, int minSize, int maxSize);

        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr GetStdHandle(int nStdHandle);

        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool AttachConsole(int dwProcessId);

        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern IntPtr CreateFile(string lpFileName, uint dwDesiredAccess, uint dwShareMode, IntPtr lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);

        /// <summary>
        /// Sends Console output to a usable console for the interactive, stop and status modes. It
        /// first tries the existing standard output handle, then attaches to the parent's console
        /// and opens CONOUT$. When either path works it sets _consoleAttached, which controls
        /// console output in Log and the duplicate-start warning in Main. Every failure is
        /// swallowed, so the program still runs and logs to its file with no console at all.
        /// </summary>
        private static void InitializeConsoleOutput()
        {
            try
            {
                IntPtr handle = GetStdHandle(STD_OUTPUT_HANDLE);
                // GetStdHandle returns zero when there is no handle and -1 (INVALID_HANDLE_VALUE)
                // on failure; both fall through to the attach path.
                if (handle != IntPtr.Zero && handle.ToInt64() != -1)
                {
                    // ownsHandle is false, so disposing the writer never closes the process's own
                    // standard output handle.
                    SafeFileHandle sfh = new SafeFileHandle(handle, false);
                    FileStream fs = new FileStream(sfh, FileAccess.Write);
                    // AutoFlush makes each write appear at once instead of waiting in a buffer
                    // that may never be flushed.
                    StreamWriter sw = new StreamWriter(fs, System.Text.Encoding.UTF8) { AutoFlush = true };
                    Console.SetOut(sw);
                    _consoleAttached = true;
                    return;
                }
            }
            catch {}

            try
            {
                // AttachConsole fails when the process already has a console or the parent has
                // none; the catch and the if then leave _consoleAttached false.
                if (AttachConsole(ATTACH_PARENT_PROCESS))
                {
                    // CONOUT$ opens the attached console's active screen buffer directly, whatever
                    // standard output was set to.
                    IntPtr hOut = CreateFile("CONOUT$", GENERIC_WRITE, FILE_SHARE_WRITE, IntPtr.Zero, OPEN_EXISTING, 0, IntPtr.Zero);
                    if (hOut != IntPtr.Zero && hOut.ToInt64() != -1)
                    {
                        // This handle was opened here, so the SafeFileHandle owns it and closes it
                        // when released.
                        SafeFileHandle sfh = new SafeFileHandle(hOut, true);
                        FileStream fs = new FileStream(sfh, FileAccess.Write);
                        StreamWriter sw = new StreamWriter(fs, System.Text.Encoding.UTF8) { AutoFlush = true };
                        Console.SetOut(sw);
                        _consoleAttached = true;
                    }
                }
            }
            catch {}
        }
        /// <summary>
        /// Holds the settings for the whole run; LoadConfig overwrites its fields one key at a time
        /// and keeps the existing value when a key is absent.
        /// </summary>
        private static Config _config = new Config();
        /// <summary>
        /// Serializes the log append, the rotation check and the console colour changes in Log. The
        /// UnhandledException handler also calls Log, possibly from another thread.
        /// </summary>
        private static readonly object _logLock = new object();
        /// <summary>
        /// Set by InitializeConsoleOutput and cleared by Log after a failed console write, so
        /// output to a broken console stops after the first error.
        /// </summary>
        private static bool _consoleAttached = false;
        /// <summary>
        /// Server addresses as strings, built by LoadConfig. They are compared with
        /// RemoteEndPoint.Address.ToString() in the baseline, detection and status code, so both
        /// sides must use the same text form.
        /// </summary>
        private static List<string> _targetIps = new List<string>();

        public static void Main(string[] args)
        {
            // The inner try keeps an exception thrown while logging from escaping the handler.
            AppDomain.CurrentDomain.UnhandledException += delegate(object s, UnhandledExceptionEventArgs e) {
                try { Log("FATAL", "未處理之嚴重例外: " + e.ExceptionObject); } catch { }
            };
            string customConfigFile = null;
            string singleInstanceMutexName = null;
            bool noMutex = false;
            bool isInteractive = false;
            bool isStop = false;
            bool isStatus = false;

            // Flags are matched case-insensitively and unknown arguments are ignored. -ConfigFile
            // and -MutexName are used only when a value follows them, so a trailing "-ConfigFile"
            // changes nothing. Several flags can be combined; stop takes precedence over status,
            // and status over running the loop.
            for (int i = 0; i < args.Length; i++)
            {
                string arg = args[i];
                if (string.Equals(arg, "-ConfigFile", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
                {
                    // Pre-incrementing i uses the next argument as the value and skips it in the
                    // loop.
                    customConfigFile = args[++i];
                }
                else if (string.Equals(arg, "-MutexName", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
                {
                    singleInstanceMutexName = args[++i];
                }
                else if (string.Equals(arg, "-NoMutex", StringComparison.OrdinalIgnoreCase) || string.Equals(arg, "--no-mutex", StringComparison.OrdinalIgnoreCase))
                {
                    noMutex = true;
                }
                else if (string.Equals(arg, "-Interactive", StringComparison.OrdinalIgnoreCase) || string.Equals(arg, "--interactive", StringComparison.OrdinalIgnoreCase))
                {
                    isInteractive = true;
                }
                else if (string.Equals(arg, "--stop", StringComparison.OrdinalIgnoreCase) || string.Equals(arg, "-Stop", StringComparison.OrdinalIgnoreCase))
                {
                    isStop = true;
                }
                else if (string.Equals(arg, "--status", StringComparison.OrdinalIgnoreCase) || string.Equals(arg, "-Status", StringComparison.OrdinalIgnoreCase))
                {
                    isStatus = true;
                }
            }

            // Only the modes that print to a console set one up; a plain background run writes
            // only to the log file.
            if (isInteractive || isStop || isStatus)
            {
                InitializeConsoleOutput();
            }

            // Runs before the stop and status branches, because ShowStatus needs ProcessName,
            // LogFile and _targetIps.
            LoadConfig(customConfigFile);

            if (isStop)
            {
                StopExistingInstances();
                return;
            }
            if (isStatus)
            {
                ShowStatus();
                return;
            }

            // Skips the single-instance check, so any number of loops can run at once.
            if (noMutex)
            {
                RunMonitorLoop(isInteractive);
                return;
            }

            string mutexName = string.IsNullOrEmpty(singleInstanceMutexName) ? "ConsentFormAutoCloser_SingleInstance_Mutex" : singleInstanceMutexName;
            bool createdNew;
            // createdNew is false when another process already holds a mutex with this name. The
            // using block keeps the mutex held for the whole of RunMonitorLoop, which loops
            // forever, so the name stays taken until this process ends.
            using (Mutex mutex = new Mutex(true, mutexName, out createdNew))
            {
                if (!createdNew)
                {
                    // The warning is printed only when there is somewhere to print it; otherwise a
                    // duplicate start exits silently.
                    if (isInteractive || _consoleAttached)
                    {
                        try { Console.WriteLine("[WARNING] ConsentFormAutoCloser 已經在執行中，跳過重複啟動。"); } catch { }
                    }
                    return;
                }
                RunMonitorLoop(isInteractive);
            }
        }

        /// <summary>
        /// Finds the config file and copies recognized keys into _config, then builds _targetIps. A
        /// relative -ConfigFile is resolved against the executable's directory; without the flag,
        /// config.json in that directory is used. LogFile is always made absolute here, on every
        /// path, so Log writes beside the executable rather than in the working directory.
        /// </summary>
        private static void LoadConfig(string customConfigFile)
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string configPath = !string.IsNullOrEmpty(customConfigFile) ?
                (Path.IsPathRooted(customConfigFile) ? customConfigFile : Path.Combine(baseDir, customConfigFile)) :
                Path.Combine(baseDir, "config.json");

            // With no config file every default is kept, apart from anchoring LogFile.
            if (File.Exists(configPath))
            {
                try
                {
                    string json = File.ReadAllText(configPath, System.Text.Encoding.UTF8);
                    _config.WebDelaySeconds = GetJsonInt(json, "WebDelaySeconds", _config.WebDelaySeconds);
                    _config.FallbackTimeoutSeconds = GetJsonInt(json, "FallbackTimeoutSeconds", _config.FallbackTimeoutSeconds);
                    _config.TargetHost = GetJsonString(json, "TargetHost", _config.TargetHost);
                    _config.TargetIp = GetJsonString(json, "TargetIp", _config.TargetIp);
                    _config.ProcessName = GetJsonString(json, "ProcessName", _config.ProcessName);
                    _config.CheckIntervalMilliseconds = GetJsonInt(json, "CheckIntervalMilliseconds", _config.CheckIntervalMilliseconds);
                    _config.GracefulWaitSeconds = GetJsonInt(json, "GracefulWaitSeconds", _config.GracefulWaitSeconds);
                    string logFile = GetJsonString(json, "LogFile", _config.LogFile);
                    // A relative log path is placed under the executable directory, so
                    // "logs\\run.log" becomes baseDir\\logs\\run.log.
                    _config.LogFile = Path.IsPathRooted(logFile) ? logFile : Path.Combine(baseDir, logFile);
                    _config.MaxLogSizeBytes = GetJsonLong(json, "MaxLogSizeBytes", _config.MaxLogSizeBytes);
                }
                catch (Exception ex)
                {
                    // LogFile is anchored here too; Path.Combine keeps it unchanged if it was already read.
                    _config.LogFile = Path.Combine(baseDir, _config.LogFile);
                    // LogFile is already absolute at this point, so the warning goes to the
                    // intended file.
                    Log("WARN", "解析設定檔失敗，使用預設值: " + ex.Message);
                }
            }
            else
            {
                _config.LogFile = Path.Combine(baseDir, _config.LogFile);
            }

            // Order matters here: the configured TargetIp comes first, followed by each resolved
            // address of TargetHost that is not already in the list.
            _targetIps.Clear();
            if (!string.IsNullOrEmpty(_config.TargetIp))
            {
                _targetIps.Add(_config.TargetIp);
            }
            try
            {
                // If resolution throws, the catch leaves the list with only TargetIp, or empty if
                // TargetIp was not set; an empty list means no connection ever matches.
                IPAddress[] addrs = Dns.GetHostAddresses(_config.TargetHost);
                foreach (IPAddress addr in addrs)
                {
                    string addrStr = addr.ToString();
                    if (!_targetIps.Contains(addrStr))
                    {
                        _targetIps.Add(addrStr);
                    }
                }
            }
            catch {}
        }

        /// <summary>
        /// This is a regex lookup, not a JSON parser. The first "key": "value" pair anywhere in the
        /// text wins, even inside a nested object. The value cannot contain a double quote, and
        /// escape sequences are returned as written. The key is inserted into the pattern
        /// unescaped. For example, {"ProcessName": "Foo"} returns "Foo", and a missing key returns
        /// def.
        /// </summary>
        private static string GetJsonString(string json, string key, string def)
        {
            Match match = Regex.Match(json, "\\\"" + key + "\\\"\\s*:\\s*\\\"([^\\\"]*)\\\"");
            return match.Success ? match.Groups[1].Value : def;
        }

        /// <summary>
        /// Matches an optional minus sign and digits after the key. "CheckIntervalMilliseconds":
        /// 1500 gives 1500. A quoted "1500" does not match, so def is kept. 2.5 yields 2. A number
        /// too large for int makes int.Parse throw, which ends LoadConfig's read early.
        /// </summary>
        private static int GetJsonInt(string json, string key, int def)
        {
            Match match = Regex.Match(json, "\\\"" + key + "\\\"\\s*:\\s*(-?\\d+)");
            return match.Success ? int.Parse(match.Groups[1].Value) : def;
        }

        private static long GetJsonLong(string json, string key, long def)
        {
            // No minus sign is accepted, so "MaxLogSizeBytes": -5 does not match and def is kept.
            Match match = Regex.Match(json, "\\\"" + key + "\\\"\\s*:\\s*(\\d+)");
            return match.Success ? long.Parse(match.Groups[1].Value) : def;
        }

        /// <summary>
        /// Replaces the two collections with what matches right now: local ports of Established or
        /// SynSent connections to a target address, and handles with titles of windows matching the
        /// signing pattern. Each source is read in its own try, so one failing source leaves the
        /// others intact. RunMonitorLoop calls this on every tick while the watched process is
        /// absent.
        /// </summary>
        private static void CaptureBaseline(HashSet<int> baselinePorts, Dictionary<IntPtr, string> baselineWindows)
        {
            baselinePorts.Clear();
            baselineWindows.Clear();
            try
            {
                IPGlobalProperties ipGlobal = IPGlobalProperties.GetIPGlobalProperties();
                TcpConnectionInformation[] conns = ipGlobal.GetActiveTcpConnections();
                foreach (TcpConnectionInformation c in conns)
                {
                    string remoteIp = c.RemoteEndPoint.Address.ToString();
                    if (_targetIps.Contains(remoteIp))
                    {
                        if (c.State == TcpState.Established || c.State == TcpState.SynSent)
                        {
                            baselinePorts.Add(c.LocalEndPoint.Port);
                        }
                    }
                }
            }
            catch {}

            try
            {
                List<WindowHelper.WindowItem> deskWindows = WindowHelper.GetDesktopWindows();
                foreach (WindowHelper.WindowItem wi in deskWindows)
                {
                    if (Regex.IsMatch(wi.Title, "SelfieSign|signDoc", RegexOptions.IgnoreCase))
                    {
                        // Assigning through the indexer means a handle reported by both window
                        // sources overwrites its entry rather than throwing on a duplicate key.
                        baselineWindows[wi.Handle] = wi.Title;
                    }
                }
            }
            catch {}

            try
            {
                Process[] procs = Process.GetProcesses();
                foreach (var p in procs)
                {
                    try
                    {
                        // Reading MainWindowTitle can throw for a process that has exited or
                        // cannot be queried; the inner catch skips just that process.
                        if (!string.IsNullOrEmpty(p.MainWindowTitle) && Regex.IsMatch(p.MainWindowTitle, "SelfieSign|signDoc", RegexOptions.IgnoreCase))
                        {
                            baselineWindows[p.MainWindowHandle] = p.MainWindowTitle;
                        }
                    }
                    catch {}
                    finally
                    {
                        // Each Process from GetProcesses is disposed, because this runs on every
                        // idle tick.
                        try { p.Dispose(); } catch {}
                    }
                }
            }
            catch {}
        }

        /// <summary>
        /// Runs the polling state machine forever. firstOpen* is the rolling baseline taken while
        /// the process is absent. cycle* is a frozen copy made when a cycle starts, and known*
        /// holds the items already reported in this cycle, so only new ones restart the countdown.
        /// wasRunningCount records whether the last tick saw the process; isProcessRunning records
        /// whether a cycle is active. If the process is already running when monitoring starts, the
        /// baseline is empty and any matching connection or window triggers.
        /// </summary>
        private static void RunMonitorLoop(bool isInteractive)
        {
            HashSet<int> firstOpenPorts = new HashSet<int>();
            Dictionary<IntPtr, string> firstOpenWindows = new Dictionary<IntPtr, string>();

            HashSet<int> knownConsentPorts = new HashSet<int>();
            Dictionary<IntPtr, string> knownConsentWindows = new Dictionary<IntPtr, string>();

            HashSet<int> cyclePorts = new HashSet<int>();
            Dictionary<IntPtr, string> cycleWindows = new Dictionary<IntPtr, string>();

            bool isProcessRunning = false;
            int wasRunningCount = 0;

            DateTime? programOpenTime = null;
            DateTime? countdownEnd = null;
            int lastCountdownPrinted = -1;

            Log("INFO", "=== TELMEREL ConsentForm 自動關閉原生監控服務已啟動 ===");
            Log("INFO", string.Format("設定參數: 網頁觸發倒數={0}秒, 無網頁保底={1}秒, 目標伺服器={2} ({3})", 
                _config.WebDelaySeconds, _config.FallbackTimeoutSeconds, _config.TargetHost, string.Join(", ", _targetIps.ToArray())));

            TrimMemory();

            while (true)
            {
                try
                {
                    Process[] procs = new Process[0];
                    // Looks up by process name without ".exe". A failed lookup counts as the
                    // process not running.
                    try { procs = Process.GetProcessesByName(_config.ProcessName); } catch { }

                    if (procs.Length == 0)
                    {
                        // The reset and its log line happen only on the tick when the process goes
                        // from running to absent, so idle ticks stay quiet.
                        if (wasRunningCount > 0)
                        {
                            Log("INFO", string.Format("{0}.exe 已關閉，重設監控待命狀態。", _config.ProcessName));
                            cyclePorts.Clear();
                            cycleWindows.Clear();
                            knownConsentPorts.Clear();
                            knownConsentWindows.Clear();
                            programOpenTime = null;
                            countdownEnd = null;
                            lastCountdownPrinted = -1;
                            isProcessRunning = false;
                            if (isInteractive)
                            {
                                try { Console.WriteLine(); } catch { }
                            }
                            TrimMemory();
                        }
                        wasRunningCount = 0;
                        // Refreshing the baseline on every idle tick means the snapshot copied
                        // when the process appears shows the pages that were open just before it.
                        CaptureBaseline(firstOpenPorts, firstOpenWindows);
                    }
                    else
                    {
                        wasRunningCount = procs.Length;
                        // This is the first tick of a cycle: the process has just appeared, or it
                        // is still listed after an auto-close cleared isProcessRunning.
                        if (!isProcessRunning)
                        {
                            List<string> pidList = new List<string>();
                            foreach (var p in procs)
                            {
                                pidList.Add(p.Id.ToString());
                            }
                            Log("DETECT", string.Format("偵測到 {0}.exe 執行中 (PID: {1})。", _config.ProcessName, string.Join(", ", pidList.ToArray())));

                            // Copies rather than shares the baseline, so the cycle's reference
                            // stays fixed however the rolling snapshot changes later.
                            cyclePorts = new HashSet<int>(firstOpenPorts);
                            cycleWindows = new Dictionary<IntPtr, string>(firstOpenWindows);

                            knownConsentPorts.Clear();
                            knownConsentWindows.Clear();

                            if (cyclePorts.Count > 0 || cycleWindows.Count > 0)
                            {
                                Log("INFO", string.Format("已載入前置歷史快照 (視窗: {0} 個, 連線: {1} 個)，歷史分頁將不會誤觸發關閉。", cycleWindows.Count, cyclePorts.Count));
                            }
                            Log("INFO", "保留醫師勾選同意書、完成卡簽或開其他診斷書作業時間，等待開啟簽名網頁...");
                            // Starts the fallback clock used when no signing page is ever
                            // detected.
                            programOpenTime = DateTime.Now;
                            countdownEnd = null;
                            lastCountdownPrinted = -1;
                            isProcessRunning = true;
                        }

                        DetectionResult det = TestConsentWebOpened(cyclePorts, cycleWindows, knownConsentPorts, knownConsentWindows);
                        if (det.Detected)
                        {
                            // The first detection starts the countdown; later detections of items
                            // already known leave it running unchanged.
                            if (countdownEnd == null)
                            {
                                countdownEnd = DateTime.Now.AddSeconds(_config.WebDelaySeconds);
                                lastCountdownPrinted = -1;
                                Log("TRIGGER", "【網頁開啟觸發】" + det.Reason);
                                Log("TRIGGER", string.Format("開始執行 {0} 秒關閉倒數 (保留最後簽名與作業時間)...", _config.WebDelaySeconds));
                            }
                            else if (det.IsNew)
                            {
                                // A new connection or window restarts the full delay. With
                                // WebDelaySeconds 60 and 10 seconds left, a new signing tab sets
                                // it back to 60.
                                countdownEnd = DateTime.Now.AddSeconds(_config.WebDelaySeconds);
                                lastCountdownPrinted = -1;
                                Log("REFRESH", string.Format("【偵測到新同意書連線/視窗】重設倒數為 {0} 秒！", _config.WebDelaySeconds));
                            }
                        }

                        // An active countdown takes precedence; the fallback timeout is checked
                        // only when no countdown is running.
                        if (countdownEnd != null)
                        {
                            double remaining = (countdownEnd.Value - DateTime.Now).TotalSeconds;
                            // Ceiling rounds up, so 4.2 seconds left shows 5 and 0.3 shows 1; the
                            // value reaches 0 only once the deadline has passed.
                            int remSec = (int)Math.Ceiling(remaining);
                            if (remSec > 0)
                            {
                                // Prints only when the whole second changes, since the loop may
                                // tick several times per second.
                                if (remSec != lastCountdownPrinted)
                                {
                                    lastCountdownPrinted = remSec;
                                    if (isInteractive)
                                    {
                                        // \r returns to the start of the line so the countdown
                                        // overwrites itself, and the trailing spaces blank out
                                        // leftover characters.
                                        try { Console.Write(string.Format("\r[COUNTDOWN] 同意書網頁已開啟，將於 {0} 秒後自動關閉 {1}.exe...   ", remSec, _config.ProcessName)); } catch { }
                                    }
                                    // Logs on each 15-second mark and on the last five seconds
                                    // (60, 45, 30, 15, 5 to 1 when ticks land on them), so the
                                    // file is not flooded.
                                    if (remSec % 15 == 0 || remSec <= 5)
                                    {
                                        Log("COUNTDOWN", string.Format("剩餘 {0} 秒自動關閉 {1}.exe...", remSec, _config.ProcessName));
                                    }
                                }
                            }
                            else
                            {
                                if (isInteractive)
                                {
                                    try { Console.WriteLine(); } catch { }
                                }
                                Log("ACTION", string.Format("倒數 {0} 秒已結束，執行自動關閉 {1}.exe...", _config.WebDelaySeconds, _config.ProcessName));
                                // Blocks for up to GracefulWaitSeconds per process, so no other
                                // checks run during that time.
                                StopConsentProcesses(procs, _config.GracefulWaitSeconds);
                                countdownEnd = null;
                                lastCountdownPrinted = -1;
                                // Clearing isProcessRunning means that if the process is still
                                // listed on the next tick, a new cycle starts with a fresh copy of
                                // the baseline.
                                isProcessRunning = false;
                                knownConsentPorts.Clear();
                                knownConsentWindows.Clear();
                                TrimMemory();
                            }
                        }
                        else if (_config.FallbackTimeoutSeconds > 0 && programOpenTime != null)
                        {
                            // A FallbackTimeoutSeconds of zero or less disables this path. With
                            // 600, the process is closed 600 seconds after it was first seen if
                            // nothing was detected.
                            double elapsed = (DateTime.Now - programOpenTime.Value).TotalSeconds;
                            if (elapsed >= _config.FallbackTimeoutSeconds)
                            {
                                if (isInteractive)
                                {
                                    try { Console.WriteLine(); } catch { }
                                }
                                Log("TIMEOUT", string.Format("{0}.exe 開啟已滿保底時間 {1} 秒且未偵測到簽名網頁，執行保底關閉。", _config.ProcessName, _config.FallbackTimeoutSeconds));
                                StopConsentProcesses(procs, _config.GracefulWaitSeconds);
                                countdownEnd = null;
                                lastCountdownPrinted = -1;
                                isProcessRunning = false;
                                knownConsentPorts.Clear();
                                knownConsentWindows.Clear();
                                TrimMemory();
                            }
                        }

                        // The Process objects from this tick's lookup are released every
                        // iteration.
                        foreach (var p in procs) { try { p.Dispose(); } catch {} }
                    }
                }
                catch (Exception ex)
                {
                    // An exception is logged and the loop carries on with the next tick rather
                    // than ending the monitor.
                    Log("ERROR", "監控迴圈異常: " + ex.Message);
                }
                // The sleep is outside the try, so a tick that failed still waits a full interval
                // before the next attempt.
                Thread.Sleep(_config.CheckIntervalMilliseconds);
            }
        }

        /// <summary>
        /// Compares the current connections and windows with the cycle baseline. A port counts as
        /// detected when it is not in the baseline. A window counts when its handle is not in the
        /// baseline or its title differs. A detected item is new when it is not yet in known*, or
        /// when its title changed; new items are added to known*, so calling this changes the
        /// caller's sets. Reason holds the first new detail, or else the first already-known
        /// detail, or "" when nothing matched.
        /// </summary>
        private static DetectionResult TestConsentWebOpened(HashSet<int> baselinePorts, Dictionary<IntPtr, string> baselineWindows, HashSet<int> knownPorts, Dictionary<IntPtr, string> knownWindows)
        {
            DetectionResult result = new DetectionResult();
            bool anyDetected = false;
            bool anyNew = false;
            string detailsExisting = "";
            string detailsNew = "";

            try
            {
                IPGlobalProperties ipGlobal = IPGlobalProperties.GetIPGlobalProperties();
                TcpConnectionInformation[] conns = ipGlobal.GetActiveTcpConnections();
                foreach (TcpConnectionInformation c in conns)
                {
                    string remoteIp = c.RemoteEndPoint.Address.ToString();
                    if (_targetIps.Contains(remoteIp))
                    {
                        if (c.State == TcpState.Established || c.State == TcpState.SynSent)
                        {
                            int localPort = c.LocalEndPoint.Port;
                            // A null baseline would treat every matching connection as detected.
                            if (baselinePorts == null || !baselinePorts.Contains(localPort))
                            {
                                anyDetected = true;
                                if (!knownPorts.Contains(localPort))
                                {
                                    // Recording the port here means the same connection is
                                    // reported as new only once per cycle.
                                    knownPorts.Add(localPort);
                                    anyNew = true;
                                    // Only the first detail of each kind is kept for the log
                                    // message.
                                    if(string.IsNullOrEmpty(detailsNew))
                                        detailsNew = string.Format("網路連線至同意書伺服器 {0}:{1} (本地埠: {2}, 狀態: {3})", 
                                            remoteIp, c.RemoteEndPoint.Port, localPort, c.State);
                                }
                                else
                                {
                                    if(string.IsNullOrEmpty(detailsExisting))
                                        detailsExisting = string.Format("網路連線至同意書伺服器 {0}:{1} (本地埠: {2}, 狀態: {3})", 
                                            remoteIp, c.RemoteEndPoint.Port, localPort, c.State);
                                }
                            }
                        }
                    }
                }
            }
            catch {}

            try
            {
                List<WindowHelper.WindowItem> deskWindows = WindowHelper.GetDesktopWindows();
                foreach (WindowHelper.WindowItem wi in deskWindows)
                {
                    if (Regex.IsMatch(wi.Title, "SelfieSign|signDoc", RegexOptions.IgnoreCase))
                    {
                        // A window that existed before, but now shows a different matching title,
                        // is treated as opened since the baseline. For example, a browser window
                        // already on one signDoc page that loads another counts.
                        if (baselineWindows == null || !baselineWindows.ContainsKey(wi.Handle) || baselineWindows[wi.Handle] != wi.Title)
                        {
                            anyDetected = true;

                            // A known handle whose title changed counts as new, so loading a
                            // different signing page in the same window restarts the countdown.
                            bool titleChanged = knownWindows.ContainsKey(wi.Handle) && knownWindows[wi.Handle] != wi.Title;
                            bool isFirstSeen = !knownWindows.ContainsKey(wi.Handle);

                            if (isFirstSeen || titleChanged)
                            {
                                knownWindows[wi.Handle] = wi.Title;
                                anyNew = true;
                                if(string.IsNullOrEmpty(detailsNew))
                                    detailsNew = titleChanged ? 
                                        string.Format("同一瀏覽器視窗載入新同意書分頁: '{0}' (PID: {1})", wi.Title, wi.ProcessId)
                                        : string.Format("桌面視窗標題符合同意書特徵: '{0}' (PID: {1})", wi.Title, wi.ProcessId);
                            }
                            else
                            {
                                if(string.IsNullOrEmpty(detailsExisting))
                                    detailsExisting = string.Format("桌面視窗標題符合同意書特徵: '{0}' (PID: {1})", wi.Title, wi.ProcessId);
                            }
                        }
                    }
                }
            }
            catch {}

            // Enumerating every process is the slower source, so it runs only when connections and
            // desktop windows found nothing.
            if (!anyDetected)
            {
                try
                {
                    Process[] procs = Process.GetProcesses();
                    foreach (var p in procs)
                    {
                        try
                        {
                            if (!string.IsNullOrEmpty(p.MainWindowTitle) && Regex.IsMatch(p.MainWindowTitle, "SelfieSign|signDoc", RegexOptions.IgnoreCase))
                            {
                                if (baselineWindows != null && baselineWindows.ContainsKey(p.MainWindowHandle) && baselineWindows[p.MainWindowHandle] == p.MainWindowTitle)
                                {
                                    // continue leaves the try, but the finally block still
                                    // disposes this Process.
                                    continue;
                                }
                                anyDetected = true;

                                bool titleChanged = knownWindows.ContainsKey(p.MainWindowHandle) && knownWindows[p.MainWindowHandle] != p.MainWindowTitle;
                                bool isFirstSeen = !knownWindows.ContainsKey(p.MainWindowHandle);

                                if (isFirstSeen || titleChanged)
                                {
                                    knownWindows[p.MainWindowHandle] = p.MainWindowTitle;
                                    anyNew = true;
                                    if(string.IsNullOrEmpty(detailsNew))
                                        detailsNew = titleChanged ?
                                            string.Format("同一主視窗載入新同意書分頁: '{0}' (PID: {1}, 程序: {2})", p.MainWindowTitle, p.Id, p.ProcessName)
                                            : string.Format("主視窗標題符合同意書特徵: '{0}' (PID: {1}, 程序: {2})", p.MainWindowTitle, p.Id, p.ProcessName);
                                }
                                else
                                {
                                    if(string.IsNullOrEmpty(detailsExisting))
                                        detailsExisting = string.Format("主視窗標題符合同意書特徵: '{0}' (PID: {1}, 程序: {2})", p.MainWindowTitle, p.Id, p.ProcessName);
                                }
                            }
                        }
                        catch {}
                        finally
                        {
                            try { p.Dispose(); } catch {}
                        }
                    }
                }
                catch {}
            }

            result.Detected = anyDetected;
            result.IsNew = anyNew;
            result.Reason = anyNew ? detailsNew : detailsExisting;
            return result;
        }

        /// <summary>
        /// Handles each process in turn. It skips one that has exited, asks it to close with
        /// CloseMainWindow, polls every 500 ms up to waitSec seconds, then kills it if it is still
        /// running. waitSec 5 allows up to 10 polls; waitSec 0 skips waiting. A failure is logged
        /// for that process and the others are still handled. Every element of procs is disposed
        /// here.
        /// </summary>
        private static void StopConsentProcesses(Process[] procs, int waitSec)
        {
            foreach (Process p in procs)
            {
                try
                {
                    if (p.HasExited) continue;
                    // The PID is saved before closing so the log lines can name it afterwards.
                    int pid = p.Id;

                    Log("ACTION", string.Format("發送視窗關閉指令 (WM_CLOSE) 至 {0}.exe (PID: {1})...", _config.ProcessName, pid));
                    // The return value is ignored; a process with no main window still gets the
                    // full wait before Kill.
                    p.CloseMainWindow();

                    double waited = 0;
                    while (!p.HasExited && waited < waitSec)
                    {
                        Thread.Sleep(500);
                        waited += 0.5;
                        // Refresh drops cached process data so the next HasExited check reflects
                        // the current state.
                        p.Refresh();
                    }

                    if (!p.HasExited)
                    {
                        Log("WARN", string.Format("{0}.exe (PID: {1}) 未在 {2} 秒內退出，執行強制終止...", _config.ProcessName, pid, waitSec));
                        // Kill requests termination without waiting for exit, and success is
                        // logged right after the request.
                        p.Kill();
                        Log("SUCCESS", string.Format("{0}.exe (PID: {1}) 已強制終止完成。", _config.ProcessName, pid));
                    }
                    else
                    {
                        Log("SUCCESS", string.Format("{0}.exe (PID: {1}) 已優雅關閉完成。", _config.ProcessName, pid));
                    }
                }
                catch (Exception ex)
                {
                    Log("ERROR", string.Format("關閉 {0} 時發生例外: {1}", _config.ProcessName, ex.Message));
                }
                finally
                {
                    try { p.Dispose(); } catch {}
                }
            }
        }

        /// <summary>
        /// Appends one timestamped line to the log file and, when a console is attached, echoes it
        /// in a colour chosen by level. Before appending, a file larger than MaxLogSizeBytes is
        /// renamed to "&lt;LogFile&gt;.yyyyMMdd_HHmmss.bak", so the append starts a new file. With
        /// MaxLogSizeBytes 1048576, a 1048600-byte file is rotated. If the rename fails, the append
        /// continues on the large file. File errors are swallowed.
        /// </summary>
        public static void Log(string level, string message)
        {
            string ts = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            string logLine = string.Format("[{0}] [{1}] {2}", ts, level, message);
            lock (_logLock)
            {
                try
                {
                    if (File.Exists(_config.LogFile))
                    {
                        FileInfo fi = new FileInfo(_config.LogFile);
                        if (fi.Length > _config.MaxLogSizeBytes)
                        {
                            string backupFile = string.Format("{0}.{1}.bak", _config.LogFile, DateTime.Now.ToString("yyyyMMdd_HHmmss"));
                            try { File.Move(_config.LogFile, backupFile); } catch {}
                        }
                    }
                    File.AppendAllText(_config.LogFile, logLine + Environment.NewLine, System.Text.Encoding.UTF8);
                }
                catch {}

                if (_consoleAttached)
                {
                    try
                    {
                        // The original colour is restored after each line, so colours do not leak
                        // into later output.
                        ConsoleColor origColor = Console.ForegroundColor;
                        if (level == "TRIGGER" || level == "REFRESH" || level == "COUNTDOWN") Console.ForegroundColor = ConsoleColor.Yellow;
                        else if (level == "SUCCESS") Console.ForegroundColor = ConsoleColor.Green;
                        else if (level == "ERROR" || level == "TIMEOUT") Console.ForegroundColor = ConsoleColor.Red;
                        else if (level == "ACTION") Console.ForegroundColor = ConsoleColor.Magenta;
                        else if (level == "DETECT" || level == "INFO") Console.ForegroundColor = ConsoleColor.Cyan;
                        Console.WriteLine(logLine);
                        Console.ForegroundColor = origColor;
                    }
                    catch
                    {
                        // A failed console write turns off console output for the rest of the run;
                        // file logging continues.
                        _consoleAttached = false;
                    }
                }
            }
        }

        /// <summary>
        /// Runs a full collection and waits for finalizers before trimming the working set, so
        /// pages freed by the collection can be released. Called at startup and whenever a cycle
        /// ends.
        /// </summary>
        private static void TrimMemory()
        {
            try
            {
                GC.Collect();
                GC.WaitForPendingFinalizers();
                SetProcessWorkingSetSize(Process.GetCurrentProcess().Handle, -1, -1);
            }
            catch {}
        }

        /// <summary>
        /// Kills every other process named ConsentFormAutoCloser, whatever mutex name it uses, and
        /// never its own PID. A process that cannot be killed is skipped silently and not counted.
        /// </summary>
        private static void StopExistingInstances()
        {
            int myPid = Process.GetCurrentProcess().Id;
            Process[] procs = Process.GetProcesses();
            int count = 0;
            foreach (var p in procs)
            {
                try
                {
                    if (p.Id != myPid && string.Equals(p.ProcessName, "ConsentFormAutoCloser", StringComparison.OrdinalIgnoreCase))
                    {
                        p.Kill();
                        count++;
                        // The PID is still readable after Kill, so the success line can print it.
                        Console.ForegroundColor = ConsoleColor.Green;
                        Console.WriteLine(string.Format("[成功] 已停止監控程序 ConsentFormAutoCloser.exe (PID: {0})", p.Id));
                        Console.ResetColor();
                    }
                }
                catch {}
                finally
                {
                    try { p.Dispose(); } catch {}
                }
            }
            if (count == 0)
            {
                Console.WriteLine("[資訊] 目前沒有執行中的 ConsentFormAutoCloser.exe 程序。");
            }
        }

        /// <summary>
        /// Prints four sections: other monitor instances, the watched process, connections to the
        /// target addresses, and the last 15 log lines.
        /// </summary>
        private static void ShowStatus()
        {
            Console.WriteLine("============================================================");
            Console.WriteLine("   TELMEREL ConsentForm 自動關閉監控系統 - 狀態檢查 (原生 WinExe)");
            Console.WriteLine("============================================================");

            int myPid = Process.GetCurrentProcess().Id;
            // The current process has the same name, so it is filtered out and disposed at once.
            Process[] procs = Process.GetProcessesByName("ConsentFormAutoCloser");
            List<Process> otherProcs = new List<Process>();
            foreach (Process p in procs)
            {
                if (p.Id != myPid) otherProcs.Add(p);
                else { try { p.Dispose(); } catch { } }
            }

            if (otherProcs.Count > 0)
            {
                Console.ForegroundColor = ConsoleColor.Green;
                Console.WriteLine("[監控狀態] 正在背景執行中 (NORMAL)");
                Console.ResetColor();
                foreach (Process p in otherProcs)
                {
                    try
                    {
                        // Working set is shown in MB with one decimal place; 15,728,640 bytes
                        // prints as 15.
                        double memMB = Math.Round(p.WorkingSet64 / 1024.0 / 1024.0, 1);
                        Console.WriteLine(string.Format("  - PID: {0} | 記憶體: {1} MB | 啟動時間: {2}", p.Id, memMB, p.StartTime));
                    }
                    catch {}
                    finally { try { p.Dispose(); } catch { } }
                }
            }
            else
            {
                Console.ForegroundColor = ConsoleColor.Yellow;
                Console.WriteLine("[監控狀態] 未在執行中 (STOPPED)");
                Console.ResetColor();
                Console.WriteLine("  (可執行 Start-Background.bat 或點擊桌面【啟動】捷徑啟動背景監控)");
            }

            Console.WriteLine();
            Process[] consentProcs = Process.GetProcessesByName(_config.ProcessName);
            if (consentProcs.Length > 0)
            {
                Console.ForegroundColor = ConsoleColor.Yellow;
                Console.WriteLine(string.Format("[同意書系統] 偵測到 {0}.exe 執行中 (RUNNING)", _config.ProcessName));
                Console.ResetColor();
                foreach (Process p in consentProcs)
                {
                    try
                    {
                        Console.WriteLine(string.Format("  - PID: {0} | 視窗標題: {1}", p.Id, p.MainWindowTitle));
                    }
                    catch {}
                    finally { try { p.Dispose(); } catch { } }
                }
            }
            else
            {
                Console.ForegroundColor = ConsoleColor.Green;
                Console.WriteLine(string.Format("[同意書系統] {0}.exe 目前未開啟 (IDLE)", _config.ProcessName));
                Console.ResetColor();
            }

            Console.WriteLine();
            try
            {
                IPGlobalProperties ipGlobal = IPGlobalProperties.GetIPGlobalProperties();
                TcpConnectionInformation[] conns = ipGlobal.GetActiveTcpConnections();
                List<TcpConnectionInformation> consentConns = new List<TcpConnectionInformation>();
                foreach (TcpConnectionInformation c in conns)
                {
                    // Unlike detection, this lists connections in every TCP state, not only
                    // Established and SynSent.
                    if (_targetIps.Contains(c.RemoteEndPoint.Address.ToString()))
                    {
                        consentConns.Add(c);
                    }
                }
                if (consentConns.Count > 0)
                {
                    Console.ForegroundColor = ConsoleColor.Yellow;
                    Console.WriteLine(string.Format("[伺服器連線] 偵測到與 {0} 之活躍連線 (CONNECTED)", string.Join(", ", _targetIps.ToArray())));
                    Console.ResetColor();
                    foreach (TcpConnectionInformation c in consentConns)
                    {
                        Console.WriteLine(string.Format("  - 本地埠: {0} -> 遠端: {1}:{2} ({3})", 
                            c.LocalEndPoint.Port, c.RemoteEndPoint.Address, c.RemoteEndPoint.Port, c.State));
                    }
                }
                else
                {
                    Console.ForegroundColor = ConsoleColor.Green;
                    Console.WriteLine(string.Format("[伺服器連線] 目前無活躍連線至 {0} (STANDBY)", string.Join(", ", _targetIps.ToArray())));
                    Console.ResetColor();
                }
            }
            catch
            {
                Console.WriteLine("[伺服器連線] 無法取得網路狀態。");
            }

            Console.WriteLine();
            Console.ForegroundColor = ConsoleColor.DarkCyan;
            Console.WriteLine("------------------ 最近日誌 (" + Path.GetFileName(_config.LogFile) + ") ------------------");
            Console.ResetColor();
            if (File.Exists(_config.LogFile))
            {
                try
                {
                    string[] lines = File.ReadAllLines(_config.LogFile, System.Text.Encoding.UTF8);
                    // Shows at most the last 15 lines. A 40-line file starts at index 25, and a
                    // shorter file starts at 0.
                    int start = Math.Max(0, lines.Length - 15);
                    for (int i = start; i < lines.Length; i++)
                    {
                        string line = lines[i];
                        // Matching is by substring anywhere in the line, including the message
                        // text, and the first rule that matches wins; a line containing both
                        // ACTION and ERROR is shown yellow.
                        if (line.Contains("TRIGGER") || line.Contains("REFRESH") || line.Contains("ACTION") || line.Contains("COUNTDOWN"))
                            Console.ForegroundColor = ConsoleColor.Yellow;
                        else if (line.Contains("SUCCESS"))
                            Console.ForegroundColor = ConsoleColor.Green;
                        else if (line.Contains("ERROR") || line.Contains("TIMEOUT") || line.Contains("WARN"))
                            Console.ForegroundColor = ConsoleColor.Red;
                        else
                            Console.ForegroundColor = ConsoleColor.Gray;
                        Console.WriteLine(line);
                        Console.ResetColor();
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("讀取日誌失敗: " + ex.Message);
                }
            }
            else
            {
                Console.WriteLine("(尚無日誌檔案)");
            }
            Console.WriteLine("============================================================");
        }
    }
}

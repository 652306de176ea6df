/*
 * Starts, reuses, restarts and revives the background core process, and explains each of its exits
 * in the log. EnsureRunningAsync, RestartAsync and ReviveAsync each take the single-slot Gate
 * before touching the core. Whenever a new core is needed, each one ends in StartAsync, which
 * launches the executable named by an embedded resource and polls the client until it answers or
 * 10 seconds pass. A core that comes up is handed to Watch. Watch's Exited handler, like
 * StartAsync's early-exit path, sets LastExitCrashed, saves captured crash output and records a
 * culprit that CrashAdvice turns into user text. NoteQuit opens a 20 second window in which exits
 * are logged as expected and revives are refused.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Calralio.I18n;

namespace Calralio.Core {
    /// <summary>
    /// 核心进程：启动、复用、重启、自动拉起核心，并记录它为什么退出。
    /// </summary>
    public static class CoreProcess {
        /// <summary>
        /// Win32 error code raised by Process.Start when the user declines the elevation prompt;
        /// StartAsync matches it to report a cancellation instead of a block.
        /// </summary>
        internal const int ErrorCancelled = 1223;

        // 最近一次主动退出的时间；20 秒后不再算作「正在退出」。
        static long quitTicks;
        /// <summary>
        /// Number of automatic revives done so far, read and written only inside the Gate in
        /// ReviveAsync.
        /// </summary>
        static int revives;

        // 核心反复自己退出，自动拉起也救不回来。这时不再拉起。
        internal static volatile bool KeepsDying;

        // 上一次退出是不是核心自己崩溃（退出码 2），见 core-crash.log。
        internal static volatile bool LastExitCrashed;

        // 最近一次核心崩溃时找到的其他软件（或它的组件，见 GuiLog.cs 的 Injected）。
        static volatile string crashCulprit;

        // culprit 是不是从崩溃地址解出来的。
        static volatile bool culpritFromAddress;

        /// <summary>
        /// Pid already registered with Watch, so the same process never gets two Exited handlers
        /// when EnsureRunningAsync reconnects to it.
        /// </summary>
        static int watchedPid;
        /// <summary>
        /// The most recently started core and its crash capture; the next StartAsync gives it one
        /// second to finish exiting and saves its crash output before launching a replacement.
        /// </summary>
        static Process lastCore;
        static CrashText lastCrash;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        static extern IntPtr GetModuleHandle(string name);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        static extern IntPtr FindResource(IntPtr module, string name, IntPtr type); // MAKEINTRESOURCE(10)

        [DllImport("kernel32.dll")]
        static extern IntPtr LoadResource(IntPtr module, IntPtr res);

        [DllImport("kernel32.dll")]
        static extern uint SizeofResource(IntPtr module, IntPtr res);

        [DllImport("kernel32.dll")]
        static extern IntPtr LockResource(IntPtr data);

        public static string InstallDir => AppDomain.CurrentDomain.BaseDirectory;

        // 租户从本程序的 RCDATA 资源里读。
        public static string ReadTenantId() {
            // Embedded bytes are decoded as plain UTF-8 text and returned as they are, without
            // JSON parsing.
            var embedded = ReadResource("CALRALIO_TENANT");
            if (embedded != null) {
                return Encoding.UTF8.GetString(embedded);
            }
            // 没有嵌入资源时退回安装目录下的文件。
            string path = Path.Combine(InstallDir, "tenant.windows.json");
            // Read and deserialization errors, including a missing file, are not caught here and
            // reach EnsureRunningAsync and RestartAsync unchanged.
            var jsonSer = new DataContractJsonSerializer(typeof(TenantId));
            using (FileStream stream = File.OpenRead(path))
                return ((TenantId)jsonSer.ReadObject(stream)).Value;
        }

        // 核心文件名从本程序的 RCDATA 资源里读。
        public static string CoreExe {
            get {
                var b = ReadResource("CALRALIO_CORE");
                // The resource is read again on every access, and every path built from CoreExe
                // goes through this getter.
                string name = b != null ? Encoding.UTF8.GetString(b) : "";
                // 没有嵌入，或者不是合法的文件名，就用默认名。
                if (name.Length == 0 || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) {
                    return "calralio-core.exe";
                }
                return name;
            }
        }

        // 主动退出时调用；之后 20 秒内核心退出不算意外。
        internal static void NoteQuit() {
            Interlocked.Exchange(ref quitTicks, DateTime.UtcNow.Ticks);
        }

        /// <summary>
        /// quitTicks starts at zero, so before any NoteQuit the difference is huge and this is
        /// false; after NoteQuit at time T it is true until T plus 20 seconds. Interlocked.Read
        /// keeps the 64-bit value whole in 32-bit processes.
        /// </summary>
        static bool Quitting =>
            DateTime.UtcNow.Ticks - Interlocked.Read(ref quitTicks) < TimeSpan.FromSeconds(20).Ticks;

        /// <summary>
        /// One holder at a time, shared by EnsureRunningAsync, RestartAsync and ReviveAsync, so two
        /// callers cannot start two cores at once; StartAsync itself relies on its caller holding
        /// it.
        /// </summary>
        static readonly SemaphoreSlim Gate = new SemaphoreSlim(1, 1);

        /// <summary>
        /// 已经有一个核心在跑就接着用，否则以普通权限启动一个。
        /// </summary>
        public static async Task<CoreClient> EnsureRunningAsync() {
            // The client is built before the Gate is taken, so a failure reading the tenant id
            // never leaves the Gate held.
            var client = new CoreClient(ReadTenantId());
            await Gate.WaitAsync().ConfigureAwait(false);
            try {
                // RPC 是阻塞调用，先挪到线程池上做
                if (await Task.Run(() => client.TryConnect(200)).ConfigureAwait(false)) {
                    int pid = client.ServerPid();
                    GuiLog.Info("发现已在运行的核心（进程 " + pid + "），直接使用");
                    // A reused core gets no stderr tail and no crash capture because its output is
                    // not redirected to this process; if the pid cannot be found, Find returns
                    // null and Watch does nothing.
                    Watch(Find(pid), null);
                    return client;
                }
                return await StartAsync(client, false).ConfigureAwait(false);
            } finally {
                Gate.Release();
            }
        }

        // 切换运行模式：让旧核心退出，等它不再响应后以指定权限启动新核心。
        public static async Task<CoreClient> RestartAsync(CoreClient running, bool elevated) {
            await Gate.WaitAsync().ConfigureAwait(false);
            try {
                GuiLog.Info($"重启核心（{(elevated ? "管理员" : "普通权限")}）");
                try {
                    // Errors from the quit request are ignored because the old core may already be
                    // gone; the poll below decides when it has stopped.
                    await running.QuitAsync().ConfigureAwait(false);
                } catch (Exception) { }
                // 旧核心还在响应就再等等（最多 15 秒）。
                var deadline = DateTime.UtcNow.AddSeconds(15);
                // 阻塞的 RPC 挪到线程池上
                while (DateTime.UtcNow < deadline
                       && await Task.Run(() => running.TryConnect(100)).ConfigureAwait(false)) {
                    // Each round costs one TryConnect with a 100 ms timeout plus this 200 ms
                    // pause; when the 15 seconds run out the loop ends and the new core is started
                    // even if the old one still answers.
                    await Task.Delay(200).ConfigureAwait(false);
                }
                // A fresh client replaces the one passed in.
                return await StartAsync(
                    new CoreClient(ReadTenantId()), elevated).ConfigureAwait(false);
            } finally {
                Gate.Release();
            }
        }

        // 核心不在了（被安全软件结束、崩溃等）时自动拉起；短时间内反复退出就不再拉起，
        // 把诊断信息写进日志。
        internal static async Task<bool> ReviveAsync(CoreClient client) {
            await Gate.WaitAsync().ConfigureAwait(false);
            try {
                // A core that still answers counts as alive, so nothing is restarted and the
                // caller is told it is running.
                if (await Task.Run(() => client.TryConnect(200)).ConfigureAwait(false)) {
                    return true;
                }
                if (Quitting) {
                    return false; // 正在退出
                }
                // 已经反复拉起几次还不行，再拉也是白费，只会把日志写满。
                if (revives >= 3 || DateTime.UtcNow - lastRevive < TimeSpan.FromSeconds(30)) {
                    // The diagnosis is logged only on the first give-up; later calls just keep
                    // KeepsDying set, and only a StartAsync that reaches readiness clears it
                    // again.
                    if (!KeepsDying) {
                        GuiLog.Error("核心不在了，短时间内已自动重启过，这次不再重启\n" + Diagnose());
                    }
                    KeepsDying = true;
                    return false;
                }
                // Example: lastRevive starts at DateTime.MinValue, so the first revive passes the
                // 30 second test; a second death 10 seconds later fails it, and once revives
                // reaches 3 every later call gives up regardless of spacing.
                revives++;
                lastRevive = DateTime.UtcNow;
                GuiLog.Warn("核心不在了，自动重新启动核心（第 " + revives + " 次）");
                // The existing client is reused for the new core; exceptions from StartAsync, such
                // as a missing core file, are caught below and become a false result.
                await StartAsync(client, false).ConfigureAwait(false);
                return true;
            } catch (Exception ex) {
                GuiLog.Error("自动重新启动核心失败：" + ex.Message);
                return false;
            } finally {
                Gate.Release();
            }
        }

        /// <summary>
        /// Time of the last automatic revive, compared in ReviveAsync to refuse a second revive
        /// within 30 seconds.
        /// </summary>
        static DateTime lastRevive = DateTime.MinValue;

        // 核心文件不见了（可能被安全软件删除或隔离）。
        public static bool CoreFileMissing => !File.Exists(Path.Combine(InstallDir, CoreExe));

        // 写进日志的诊断信息：核心文件在不在、电脑上装了什么安全软件。
        public static string Diagnose() {
            return "核心文件：" + (CoreFileMissing ? "不在（可能被安全软件删除或隔离）" : "在")
                + "；安全软件：" + SecurityProducts();
        }

        // 给用户看的崩溃说明：崩溃在其他软件的组件里、已知会导致崩溃的软件在运行，或者都查不到。
        internal static string CrashAdvice {
            get {
                string culprit = crashCulprit;
                // The address-based case wins: a culprit found from the crash address gives the
                // first text, one found only among running software gives the second, and no
                // culprit gives the generic text.
                return culprit != null && culpritFromAddress
                    ? L.T("核心崩溃在其他软件的组件 %s里，是这个软件把自己塞进了本软件。请完全退出这个软件（托盘里也要退出）后重新打开本软件；长期使用建议卸载它", culprit)
                    : culprit != null
                        ? L.T("核心崩溃退出。电脑上运行着 %s，它会把自己的组件塞进其他程序，导致本软件崩溃。请完全退出它（托盘里也要退出）后重新打开本软件；长期使用建议卸载它", culprit)
                        : L.T("核心崩溃退出，可能是电脑上的其他软件（加速器、VPN、校园网客户端等）干扰了它。请先退出这些软件再重新打开本软件；还不行请点「复制错误信息」发给客服");
            }
        }

        // 崩溃时记下凶手：先从崩溃地址找其他软件的组件，找不到再看有没有
        // 已知会导致崩溃的软件在运行。
        static void NoteCulprit(Process p, CrashText crash) {
            try {
                string culprit = null;
                bool fromAddress = false;
                ulong pc = 0;
                if (crash != null) {
                    // crash is non-null only for cores started with redirected stderr; the
                    // parameterless WaitForExit also waits for the asynchronous stderr reads, so
                    // all crash lines are present before the text is parsed.
                    try { p.WaitForExit(); } catch (Exception) { }
                    // A null result from ForeignAt leaves fromAddress false, so the lookup falls
                    // through to KnownRunning below.
                    pc = Injected.CrashPC(crash.Text);
                    culprit = Injected.ForeignAt(pc);
                    fromAddress = culprit != null;
                }
                if (culprit == null) {
                    culprit = Injected.KnownRunning();
                }
                // The warning is logged only when the culprit differs from the previous crash, so
                // repeated crashes with the same software do not repeat it; the fields are still
                // overwritten, including back to null.
                if (culprit != null && culprit != crashCulprit) {
                    GuiLog.Warn(fromAddress
                        ? "核心崩溃的位置在其他软件的文件 " + culprit + " 里（0x" + pc.ToString("x") + "）"
                        : "核心崩溃了，电脑上运行着已知会导致崩溃的软件：" + culprit);
                }
                crashCulprit = culprit;
                culpritFromAddress = fromAddress;
            } catch (Exception) {
                // 查不到就维持现状，用户那里照样看到「复制错误信息」
            }
        }

        // 电脑上装的安全软件（WMI 的 SecurityCenter2）。
        static string SecurityProducts() {
            try {
                using (var s = new ManagementObjectSearcher(
                           @"root\SecurityCenter2",
                           "SELECT displayName FROM AntiVirusProduct")) {
                    var names = s.Get().Cast<ManagementBaseObject>()
                        .Select(o => o["displayName"] as string)
                        .Where(n => !string.IsNullOrWhiteSpace(n))
                        .Distinct().ToList();
                    // Blank display names are dropped and duplicates removed; an empty result
                    // gives one fixed text and any WMI failure another, so Diagnose always gets a
                    // string.
                    return names.Count > 0 ? string.Join("、", names) : "无记录";
                }
            } catch (Exception) {
                return "查不到";
            }
        }

        static Process Find(int pid) {
            // Zero or negative pids, and pids that are no longer running (GetProcessById throws),
            // both give null, which Watch ignores.
            if (pid <= 0) {
                return null;
            }
            try {
                return Process.GetProcessById(pid);
            } catch (Exception) {
                return null;
            }
        }

        // 退出码和它的意思，写进日志。
        static string ExitCode(Process p) {
            int code;
            try { code = p.ExitCode; } catch (Exception) { return "未知"; }
            string meaning;
            switch (code) {
                case 0: meaning = "正常退出"; break;
                case 1: meaning = "核心报错退出，或被其他程序结束"; break;
                case 2: meaning = "核心崩溃，详情在核心日志"; break;
                default: meaning = "被其他程序结束或系统错误"; break;
            }
            // Example: exit code 2 gives "2，0x00000002：" followed by the crash meaning; a negative
            // code such as -1 prints its hex part as FFFFFFFF.
            return code + "，0x" + code.ToString("X8") + "：" + meaning;
        }

        // 核心因为 panic/致命错误自己退出（退出码 2）。
        static bool Crashed(Process p) {
            // Reading ExitCode throws when the process has not exited or cannot be queried, and
            // that counts as not crashed.
            try { return p.ExitCode == 2; } catch (Exception) { return false; }
        }

        // 核心崩溃（退出码 2）时把收到的崩溃输出存进 core-crash.log；已经有一份就不覆盖。
        // waitMs 是等核心退出的时间。
        static void SaveCrash(Process p, CrashText crash, int waitMs = 0) {
            if (p == null || crash == null) {
                return;
            }
            // Locking the capture object serializes the Exited handler and the next StartAsync,
            // and the Saved flag makes the write happen at most once per capture.
            lock (crash) {
                if (crash.Saved) {
                    return;
                }
                try {
                    // With the default waitMs of 0 this only checks whether the process has ended;
                    // StartAsync passes 1000 for the previous core.
                    if (!p.WaitForExit(waitMs)) {
                        return;
                    }
                    // The parameterless wait also lets the asynchronous stderr reads finish, so
                    // crash.Text is complete before it is written.
                    p.WaitForExit();
                    if (p.ExitCode != 2 || GuiLog.Dir == null) {
                        return;
                    }
                    string crashText = crash.Text;
                    if (crashText == null) {
                        return;
                    }
                    string path = Path.Combine(GuiLog.Dir, "core-crash.log");
                    if (File.Exists(path) && new FileInfo(path).Length > 0) {
                        return;
                    }
                    // Written as UTF-8 without a byte order mark; Saved stays false if writing
                    // throws, so a later call can try again.
                    File.WriteAllText(path, crashText, new UTF8Encoding(false));
                    crash.Saved = true;
                } catch (Exception) {
                    // 存不了就算了
                }
            }
        }

        static void Watch(Process p, Func<string> stderrTail, CrashText crash = null) {
            if (p == null) {
                return;
            }
            int pid = 0;
            // Fallback start time used when StartTime cannot be read; the uptime logged on exit is
            // measured from it.
            DateTime since = DateTime.Now;
            try {
                // 同一个进程只登记一次。
                if (p.Id == watchedPid) {
                    return;
                }
                // The pid is registered before the handler is attached, so it counts as watched
                // even if a later step throws.
                watchedPid = p.Id;
                pid = p.Id;
                try {
                    since = p.StartTime;
                } catch (Exception) { // 权限不够（核心以管理员运行时读不到启动时间）：用登记时间
                }
                // Exited fires only when EnableRaisingEvents is set.
                p.EnableRaisingEvents = true;
                p.Exited += (s, e) => {
                    string code = ExitCode(p);
                    // Exits within the NoteQuit window are logged as information only, without
                    // crash handling or diagnosis.
                    if (Quitting) {
                        GuiLog.Info("核心已退出（进程 " + pid + "，退出码 " + code + "）");
                        return;
                    }
                    string errTail = stderrTail?.Invoke();
                    // Same steps as StartAsync's early-exit path: flag the crash, save its output,
                    // then name a culprit, before logging the last stderr lines and Diagnose.
                    LastExitCrashed = Crashed(p);
                    SaveCrash(p, crash);
                    if (LastExitCrashed) {
                        NoteCulprit(p, crash);
                    }
                    GuiLog.Error("核心意外退出（进程 " + pid + "，退出码 " + code
                                 + "，运行了 " + (int)(DateTime.Now - since).TotalSeconds + " 秒）"
                                 + (string.IsNullOrEmpty(errTail) ? "" : "\n核心最后输出：\n" + errTail)
                                 + "\n" + Diagnose());
                };
            } catch (Exception) {
                // 进程已结束，没什么好记的。
            }
        }

        // 别的同名核心进程（不含 self），用来查是谁占着端口。
        static List<int> OtherCores(int self) {
            var pids = new List<int>();
            try {
                foreach (Process p in Process.GetProcessesByName(
                             Path.GetFileNameWithoutExtension(CoreExe))) {
                    using (p) {
                        // The exiting core itself is left out, so only other instances are
                        // reported as holding the port; each Process is disposed because only its
                        // Id is kept.
                        if (p.Id != self) {
                            pids.Add(p.Id);
                        }
                    }
                }
            } catch (Exception) {
                // 查不到就不要判断
            }
            return pids;
        }

        // elevated = 以管理员运行（虚拟网卡模式）。管理员运行的核心读不到它的输出。
        static async Task<CoreClient> StartAsync(CoreClient client, bool elevated) {
            // Every launch goes through this method, and its callers hold Gate.
            string exe = Path.Combine(InstallDir, CoreExe);
            if (!File.Exists(exe)) {
                GuiLog.Error("找不到核心文件\n" + Diagnose());
                throw new CoreException(
                    L.T("找不到核心文件，可能被安全软件删除或隔离了。请把本软件加入安全软件的信任列表，然后重新安装"), "");
            }
            // Gives the previous core up to one second to exit, so its crash output is saved
            // before the new core replaces lastCore.
            SaveCrash(lastCore, lastCrash, 1000);
            GuiLog.Info("启动核心（" + (elevated ? "管理员" : "普通权限") + "）");
            var started = DateTime.UtcNow;
            // An elevated core is started through the shell and its output cannot be redirected,
            // so there is nothing to capture.
            var crash = elevated ? null : new CrashText(); // 管理员运行的核心读不到输出
            Process proc;
            // The core receives this process's id and the SID from CoreClient.UserSid on its
            // command line.
            string args = "-parent " + Process.GetCurrentProcess().Id + " -user " + CoreClient.UserSid;
            var stderr = new Queue<string>(); // 核心标准错误的最后几行
            // Reads the queue under its lock because the ErrorDataReceived handler fills it from
            // another thread.
            Func<string> tail = () => { lock (stderr) return string.Join("\n", stderr); };
            if (elevated) {
                var psi = new ProcessStartInfo(exe, args) {
                    UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden,
                    WorkingDirectory = InstallDir
                };
                try {
                    // The "runas" verb with UseShellExecute shows the elevation prompt; declining
                    // it raises the ErrorCancelled code caught next.
                    proc = Process.Start(psi);
                } catch (Win32Exception ex) when (ex.NativeErrorCode == ErrorCancelled) {
                    GuiLog.Info("用户取消了管理员授权");
                    throw new CoreException(L.T("已取消管理员授权，无法使用虚拟网卡模式"), "cancelled");
                } catch (Win32Exception ex) {
                    GuiLog.Error("无法运行核心（管理员）：错误 " + ex.NativeErrorCode + "，" + ex.Message + "\n" + Diagnose());
                    throw new CoreException(Blocked(ex), "");
                }
                // Replaced so that exit logs for an elevated core say its output cannot be read
                // instead of showing an empty tail.
                tail = () => "（管理员运行的核心不能读取输出）";
            } else {
                var psi = new ProcessStartInfo(exe, args) {
                    UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = InstallDir,
                    RedirectStandardError = true // 含致命错误信息
                };
                proc = new Process { StartInfo = psi };
                proc.ErrorDataReceived += (s, e) => {
                    // Null Data marks the end of the stream; empty lines still go to the crash
                    // capture, so its layout is kept, but they are not added to the tail.
                    if (e.Data != null) {
                        crash.Add(e.Data);
                    }
                    if (string.IsNullOrEmpty(e.Data)) {
                        return;
                    }
                    lock (stderr) {
                        // Keeps only the last six non-empty lines, each cut to 300 characters, for
                        // the exit log.
                        stderr.Enqueue(e.Data.Length > 300 ? e.Data.Substring(0, 300) : e.Data);
                        while (stderr.Count > 6) {
                            stderr.Dequeue();
                        }
                    }
                };
                try {
                    proc.Start();
                } catch (Win32Exception ex) {
                    GuiLog.Error("无法运行核心：错误 " + ex.NativeErrorCode + "，" + ex.Message + "\n" + Diagnose());
                    throw new CoreException(Blocked(ex), "");
                }
                // Asynchronous reading must begin after Start, and ErrorDataReceived only fires
                // once it has.
                proc.BeginErrorReadLine();
            }
            lastCore = proc;
            lastCrash = crash;

            // Each round first checks for an early exit, then tries to connect with a 300 ms
            // timeout, then waits 100 ms, until 10 seconds have passed.
            var deadline = DateTime.UtcNow.AddSeconds(10);
            while (DateTime.UtcNow < deadline) {
                // Process.Start through the shell can return null, and then only the connection
                // attempts decide the outcome.
                if (proc != null && proc.HasExited) {
                    if (!elevated) {
                        // 错误输出是异步收的，等它收完
                        proc.WaitForExit();
                    }
                    // The port check that follows applies only to a non-elevated core that exited
                    // with code 1 and printed "listen: "; in that case it lists the other running
                    // cores.
                    string errTail = tail();
                    LastExitCrashed = Crashed(proc);
                    SaveCrash(proc, crash);
                    if (LastExitCrashed) {
                        NoteCulprit(proc, crash);
                    }
                    // 退出码 1 且输出里有「listen: 」时，查有没有别的核心占着端口。
                    var stuck = elevated || proc.ExitCode != 1 || !(errTail ?? "").Contains("listen: ")
                            ? new List<int>() : OtherCores(proc.Id);
                    GuiLog.Error("核心启动后立即退出（退出码 " + ExitCode(proc) + "，"
                                 + (int)(DateTime.UtcNow - started).TotalMilliseconds + " 毫秒）"
                                 + (string.IsNullOrEmpty(errTail) ? "" : "\n核心最后输出：\n" + errTail)
                                 + (stuck.Count > 0 ? "\n另一个核心还在运行但没有响应（进程 " + string.Join("、", stuck) + "）" : "")
                                 + "\n" + Diagnose());
                    // The user message is chosen in a fixed order: another core holding the port,
                    // then a crash, then exit code 1 with output, then the generic
                    // security-software message.
                    if (stuck.Count > 0) {
                        throw new CoreException(
                            L.T("上一次的核心还在运行但没有响应。请打开任务管理器，在「详细信息」里结束 %s，然后重新打开本软件；或者重启电脑", CoreExe), "");
                    }
                    if (LastExitCrashed) {
                        throw new CoreException(CrashAdvice, "");
                    }
                    if (!elevated && proc.ExitCode == 1 && !string.IsNullOrWhiteSpace(errTail)) {
                        throw new CoreException(
                            L.T("核心启动时报错退出（退出码 %s）。请点「复制错误信息」发给客服", proc.ExitCode.ToString()), "");
                    }
                    throw new CoreException(
                        L.T("核心启动后立即退出（退出码 %s），可能被安全软件结束了。请把本软件加入安全软件的信任列表，然后重新打开；还不行请点「复制错误信息」发给客服", proc.ExitCode.ToString()), "");
                }
                if (await Task.Run(() => client.TryConnect(300)).ConfigureAwait(false)) {
                    GuiLog.Info("核心已就绪（进程 " + (proc?.Id.ToString() ?? "?") + "，用时 " + (int)(DateTime.UtcNow - started).TotalMilliseconds + " 毫秒）");
                    // A successful start clears KeepsDying, so ReviveAsync may revive this core
                    // later; Watch then takes over reporting its exits.
                    KeepsDying = false;
                    Watch(proc, tail, crash);
                    return client;
                }
                await Task.Delay(100).ConfigureAwait(false);
            }
            GuiLog.Error("核心 10 秒内没有就绪（进程 " + (proc?.Id.ToString() ?? "?") + "）\n" + Diagnose());
            throw new CoreException(L.T("核心启动超时。请重新打开本软件；还不行请点「复制错误信息」发给客服"), "");
        }

        static string Blocked(Win32Exception ex) {
            // Windows error messages may contain a %1 placeholder and end with a full stop,
            // Chinese or ASCII; both are stripped so the text fits inside the parentheses of the
            // template.
            return L.T("核心被阻止运行（%s），可能被安全软件拦截了。请把本软件加入安全软件的信任列表，然后重新打开", (ex.Message ?? "").Replace("%1", "").Trim().TrimEnd('。', '.'));
        }

        // 读本程序自己嵌入的 RCDATA 资源，没有就返回 null。
        public static byte[] ReadResource(string name) {
            IntPtr module = GetModuleHandle(null); // null = 本程序自己的映像
            IntPtr res = FindResource(module, name, (IntPtr)10);
            if (res == IntPtr.Zero) {
                return null;
            }
            uint size = SizeofResource(module, res);
            // LoadResource's handle goes straight to LockResource, and a zero pointer or a zero
            // size both count as no resource.
            IntPtr data = LockResource(LoadResource(module, res));
            if (data == IntPtr.Zero || size == 0) {
                return null;
            }
            var buf = new byte[size];
            // The bytes are copied into a new managed array sized from SizeofResource.
            Marshal.Copy(data, buf, 0, (int)size);
            return buf;
        }

        // 核心的崩溃输出：从「Exception 0x」「panic: 」「fatal error: 」那行起收，最多 300 行。
        sealed class CrashText {
            /// <summary>
            /// capturing turns on at the first marker line and stays on, so every later line is
            /// kept up to the limit.
            /// </summary>
            bool capturing;
            public bool Saved;
            readonly List<string> lines = new List<string>();

            public void Add(string line) {
                lock (lines) {
                    // Example: for the lines "starting", "panic: x", "next" only the last two are
                    // captured, because the marker line itself is included.
                    if (!capturing && (line.StartsWith("Exception 0x")
                        || line.StartsWith("panic: ") || line.StartsWith("fatal error: "))) {
                        capturing = true;
                    }
                    if (capturing && lines.Count < 300) {
                        lines.Add(line.Length > 500 ? line.Substring(0, 500) : line); // 单行可能很长
                    }
                }
            }

            public string Text {
                get {
                    lock (lines) {
                        // Null when no marker line ever arrived, which makes SaveCrash skip
                        // writing; otherwise the lines are joined with a trailing newline.
                        return lines.Count == 0 ? null : string.Join("\n", lines) + "\n";
                    }
                }
            }
        }
    }
}

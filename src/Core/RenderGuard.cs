/*
 * Detects an earlier launch that ended before any window reached the screen, using a marker file
 * as a flag that outlives the process. Init fixes the marker path from the log directory. Watch
 * writes the marker when a window's handle is created and deletes it once the content has
 * rendered, so a marker found at the next start means that run stopped in between. ReportPrevious
 * then logs the marker time, the newest matching Application Error entry from the Windows event
 * log and the display adapters, and offers to open the log folder. File, event log and WMI
 * failures are all swallowed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Windows;

namespace Calralio.Core
{
    /// <summary>
    /// 「窗口显示前就静默退出」的诊断：窗口初始化时写下标记，内容渲染后删除。
    /// 下次启动仍看到标记，就从 Windows 应用程序日志里找本程序的崩溃记录，连同显卡信息写进日志。
    /// </summary>
    internal static class RenderGuard
    {
        /// <summary>
        /// Marker path. It stays null when GuiLog.Dir is null, and then every other method does
        /// nothing or returns false.
        /// </summary>
        static string file;
        /// <summary>
        /// Shared by every watched window. After the first ContentRendered, Mark never writes again
        /// in this process, so a later window cannot re-arm the marker.
        /// </summary>
        static bool rendered;

        static void SetPath()
        {
            if (GuiLog.Dir == null) return;
            // The marker sits in the parent of the log directory, not inside it, because
            // GetDirectoryName drops the last path segment.
            file = Path.Combine(Path.GetDirectoryName(GuiLog.Dir), "render-pending");
        }

        /// <summary>在 InitializeComponent、挂钩与 Activate 之前调用。</summary>
        public static void Init() { SetPath(); }

        /// <summary>
        /// Any I/O exception counts as not armed, so a failed check never triggers a report.
        /// </summary>
        static bool Armed() { try { return file != null && File.Exists(file); } catch { return false; } }

        /// <summary>上次启动留下的标记还在 = 上次没显示到窗口就退出了。</summary>
        public static bool PreviousDied() { return Armed(); }

        public static void Mark()
        {
            if (rendered || file == null) return;
            // ReportPrevious later reads this file's write time as the moment of the failed start.
            try { File.WriteAllText(file, DateTime.Now.ToString("o", CultureInfo.InvariantCulture)); } catch { }
        }

        public static void Disarm()
        {
            try { if (file != null) File.Delete(file); } catch { }
        }

        /// <summary>窗口初始化时写标记，确实渲染到屏幕后才解除。</summary>
        public static void Watch(Window w)
        {
            // Init must already have run, or file is null and Mark does nothing.
            w.SourceInitialized += delegate { Mark(); };
            w.ContentRendered += delegate { rendered = true; Disarm(); };
        }

        public static void ReportPrevious()
        {
            DateTime since = DateTime.Now;
            // With file null, GetLastWriteTime throws and since remains the current time.
            try { since = File.GetLastWriteTime(file); } catch { }
            // The log line is written before the dialog, so it is kept even if showing the message
            // box throws.
            GuiLog.Error("上次打开时程序在显示窗口前就退出了（" + since.ToString("yyyy-MM-dd HH:mm:ss") + "）；" + (LastCrash(since) ?? "系统日志里没有本程序的崩溃记录（也可能是被结束了）")
                + "；显卡：" + Gpus());
            try
            {
                if (MessageBox.Show(Calralio.I18n.L.T("上次打开时程序还没显示窗口就退出了。点「确定」打开日志文件夹，把里面的文件发给客服。"),
                        AppName(), MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.OK)
                    GuiLog.OpenFolder();
            }
            catch { }
        }

        /// <summary>优先用可执行文件的文件说明，没有就用文件名。</summary>
        static string AppName()
        {
            try
            {
                string exe = Process.GetCurrentProcess().MainModule.FileName;
                string desc = FileVersionInfo.GetVersionInfo(exe).FileDescription;
                return string.IsNullOrWhiteSpace(desc) ? Path.GetFileNameWithoutExtension(exe) : desc.Trim();
            }
            catch { return "Calralio"; }
        }

        /// <summary>
        /// 本程序的最新崩溃：在应用程序日志里按进程文件名找 Application Error 的 1000 号事件，给出模块、异常码与偏移。
        /// </summary>
        static string LastCrash(DateTime since)
        {
            try
            {
                string appName = Path.GetFileName(Process.GetCurrentProcess().MainModule.FileName);
                // The look-back covers the marker's age plus two minutes. For example, a marker
                // written 10 minutes ago gives 600000 + 120000 = 720000 ms. A since in the future
                // clamps to 0 before the slack is added.
                long afterMs = (long)Math.Max(0, (DateTime.Now - since).TotalMilliseconds) + 120000;
                EventLogQuery q = new EventLogQuery("Application", PathType.LogName,
                    "*[System[Provider[@Name='Application Error'] and (EventID=1000) and TimeCreated[timediff(@SystemTime) <= " + afterMs.ToString() + "]]]");
                // Newest first, so the first event whose application name matches is the latest
                // crash.
                q.ReverseDirection = true;
                using (EventLogReader reader = new EventLogReader(q))
                {
                    for (EventRecord ev = reader.ReadEvent(); ev != null; ev = reader.ReadEvent())
                        using (ev)
                        {
                            IList<EventProperty> p = ev.Properties;
                            // Events from other programs, or with fewer than eight properties to
                            // index, are skipped. The name match ignores case.
                            if (p.Count < 8 || !string.Equals(Convert.ToString(p[0].Value), appName, StringComparison.OrdinalIgnoreCase)) continue;
                            return "系统记录的崩溃（" + (ev.TimeCreated?.ToString("HH:mm:ss")) + "）：模块 " + p[3].Value + " " + p[4].Value + "，异常 " + Hex(p[6].Value) + "，偏移 " + Hex(p[7].Value);
                        }
                }
            }
            catch { }
            // A null result makes ReportPrevious log that no crash record was found.
            return null;
        }

        /// <summary>事件属性里本就有 0x… — 硬拼前缀会出 0x0x…。</summary>
        static string Hex(object v)
        {
            // Numeric values get an explicit prefix. 32-bit values are padded to eight hex digits;
            // 64-bit values are not padded.
            if (v is uint) return "0x" + ((uint)v).ToString("x8");
            if (v is int) return "0x" + ((int)v).ToString("x8");
            if (v is ulong) return "0x" + ((ulong)v).ToString("x");
            if (v is long) return "0x" + ((long)v).ToString("x");
            string s = Convert.ToString(v, CultureInfo.InvariantCulture) ?? "";
            return s.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? s : "0x" + s;
        }

        /// <summary>
        /// 显卡型号 + 驱动版本 + 驱动日期。WMI 不可用就 "?"。
        /// </summary>
        public static string Gpus()
        {
            try
            {
                using (ManagementObjectSearcher s = new ManagementObjectSearcher("SELECT Name, DriverVersion, DriverDate FROM Win32_VideoController"))
                {
                    List<string> list = s.Get().Cast<ManagementBaseObject>().Select(delegate(ManagementBaseObject o)
                    {
                        string n = (o["Name"] as string ?? "?").Trim();
                        string v = o["DriverVersion"] as string;
                        // DriverDate 是 WMI 的 CIM DATETIME，取前 8 位 yyyyMMdd
                        string d = o["DriverDate"] as string;
                        // Characters 0–3, 4–5 and 6–7 become year, month and day joined by dashes.
                        // A shorter or missing value adds no date.
                        string date = d != null && d.Length >= 8 ? " (" + d.Substring(0, 4) + "-" + d.Substring(4, 2) + "-" + d.Substring(6, 2) + ")" : "";
                        return n + (string.IsNullOrEmpty(v) ? "" : " " + v) + date;
                    }).Distinct().ToList();
                    // Distinct merges identical adapter lines, and no adapters at all yields "?".
                    return list.Count > 0 ? string.Join("；", list) : "?";
                }
            }
            catch { return "?"; }
        }
    }
}

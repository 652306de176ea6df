using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;
using Calralio.Core;
using Calralio.I18n;

namespace Calralio {
    public partial class App {
        static App() {
            EmbeddedLibs.Install();
        }

        private System.Threading.Mutex? singleInstance;
        private Tray? tray;
        private MainWindow? window;
        private bool crashShown;

        protected override async void OnStartup(System.Windows.StartupEventArgs e) {
            base.OnStartup(e);
            string tenantId = SafeTenantId();
            bool quitOnly = e.Args.Contains("--quit");
            singleInstance = new System.Threading.Mutex(true, "Local\\Calralio-" + tenantId, out bool first);
            if (!first || quitOnly) {
                if (!first) {
                    Signal(tenantId, quitOnly ? "quit" : "show");
                }
                Shutdown();
                return;
            }
            ListenForSignals(tenantId);

            // Windows logging off / shutting down ends the GUI before its own quit runs —
            // disconnect here, capped at 4s.
            SessionEnding += (s, ev) => {
                var core = window?.Core;
                if (core == null) {
                    return;
                }
                try {
                    Task.Run(() => core.DisconnectAsync()).Wait(4000);
                } catch (Exception) {
                }
            };
            GuiLog.Init(tenantId);
            // Unhandled exceptions:
            //   * the dispatcher one comes from the UI thread;
            //   * UnhandledException is the non-UI half;
            //   * UnobservedTaskException is fire-and-forget background work.
            DispatcherUnhandledException += (s, ev) => {
                ev.Handled = true;
                ReportCrash(ev.Exception, false);
            };
            AppDomain.CurrentDomain.UnhandledException += (s, ev) =>
                ReportCrash(ev.ExceptionObject as Exception, true);
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (s, ev) => {
                GuiLog.Error("未处理的后台异常：" + GuiLog.Brief(ev.Exception!));
                ev.SetObserved();
            };
            GuiSettings settings = GuiSettings.Load(tenantId);
            L.Apply(settings.Language); // before any window is built
            ThemeManager.Apply(settings.Theme, settings.BrandColor);
            bool autostart = e.Args.Contains(Autostart.Argument);
            window = NewWindow();
            tray = new Tray(window, () => ExitApp());
            if (!autostart) {
                window.Show();
            }
            // Attach only after the window is on screen: a slow core start must not delay the UI.
            try {
                MainWindow startup = window;
                CoreClient core = await CoreProcess.EnsureRunningAsync();
                await startup.AttachAsync(core, autostart);
            } catch (Exception failure) {
                window.Show();
                window.ShowFatal(failure.Message);
            }
        }

        private MainWindow NewWindow() {
            var w = new MainWindow();
            w.ExitApp = () => ExitApp();
            w.SwitchLanguage = SwitchLanguage;
            w.LogoLoaded = logo => tray?.SetLogo(logo);
            w.ConnectedChanged = on => tray?.SetConnected(on);
            return w;
        }

        /// <summary>Rebuild the window in the new language at the same place and reattach it to the core.</summary>
        private async void SwitchLanguage(string pref) {
            L.Apply(pref);
            MainWindow old = window!;
            window = NewWindow();
            window.WindowStartupLocation = WindowStartupLocation.Manual;
            window.Left = old.Left;
            window.Top = old.Top;
            window.Width = old.Width;
            window.Height = old.Height;
            window.Show();
            tray!.SetWindow(window);
            old.Retired = true;
            old.Close();
            MainWindow fresh = window;
            CoreClient core = await CoreProcess.EnsureRunningAsync();
            await fresh.AttachAsync(core, false);
            window.Navigate("settings");
        }

        private async void ExitApp() {
            await window!.QuitCoreAsync();
            tray!.Dispose();
            Shutdown();
        }

        // A second launch signals the running one through named auto-reset events.
        private static System.Threading.EventWaitHandle SignalEvent(string tenant, string name) =>
            new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.AutoReset, "Local\\Calralio-" + tenant + "-" + name);

        private static void Signal(string tenant, string name) {
            using var e = SignalEvent(tenant, name);
            e.Set();
        }

        private void ListenForSignals(string tenant) {
            // A signal that arrives early waits in its handle until the thread picks it up.
            var events = new[] { SignalEvent(tenant, "show"), SignalEvent(tenant, "quit") };
            new System.Threading.Thread(() => {
                bool quit;
                do {
                    int which = System.Threading.WaitHandle.WaitAny(events);
                    quit = which == 1;
                    Dispatcher.BeginInvoke(new Action(() => {
                        if (which == 1) {
                            ExitApp();
                        } else {
                            tray?.ShowWindow();
                        }
                    }));
                } while (!quit);
            }) { IsBackground = true }.Start();
        }

        /// <summary>Surface an unhandled error: it is always logged; the first one also gets a
        /// dialog that offers to open the log folder so the user can send the files on.</summary>
        private void ReportCrash(Exception? ex, bool fatal) {
            GuiLog.Error((fatal ? "程序崩溃：" : "程序出错：") + GuiLog.Brief(ex));
            if (crashShown) {
                return;
            }
            crashShown = true;
            try {
                if (MessageBox.Show(
                        L.T("程序出错：%s", ex?.Message ?? "?") + "\n\n" +
                        L.T("错误信息已保存到日志。点「确定」打开日志文件夹，可以把里面的文件发给客服。"),
                        window?.Title ?? "Calralio",
                        MessageBoxButton.OKCancel,
                        MessageBoxImage.Error) == MessageBoxResult.OK) {
                    GuiLog.OpenFolder();
                }
            } catch (Exception) {
                // Our own reporting must never mask — or outlive — the failure it reports.
            }
        }

        /// <summary>The tenant this launch belongs to; "default" when it can't be read.</summary>
        private static string SafeTenantId() {
            try {
                return CoreProcess.ReadTenantId();
            } catch {
                return "default";
            }
        }
    }

    /// <summary>GUI-only preferences, one JSON per tenant in the per-user data dir.</summary>
    [DataContract]
    public class GuiSettings {
        [DataMember(Name = "theme")] public string Theme = "system";
        [DataMember(Name = "close_to_tray")] public bool CloseToTray = true;
        [DataMember(Name = "language")] public string Language = "system";
        [DataMember(Name = "auto_connect")] public bool AutoConnect;
        [DataMember(Name = "close_asked")] public bool CloseAsked;
        [DataMember(Name = "tun")] public bool Tun;
        /// <summary>Last account email.</summary>
        [DataMember(Name = "remember_email")] public string? RememberEmail;
        [DataMember(Name = "brand_color")] public string? BrandColor;
        /// <summary>Keys of the notices the user has already read.</summary>
        [DataMember(Name = "notice_reads")] public List<string>? NoticeReads;

        public bool IsNoticeRead(string key) => NoticeReads?.Contains(key) == true;

        public void MarkNoticeRead(string key) {
            NoticeReads ??= new List<string>();
            if (!NoticeReads.Contains(key)) {
                NoticeReads.Add(key);
            }
            if (NoticeReads.Count > 200) {
                NoticeReads.RemoveAt(0);
            }
        }

        private static string PathFor(string tenantId) => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Calralio", tenantId, "gui.json");

        public static GuiSettings Load(string tenantId) {
            try {
                using FileStream stream = File.OpenRead(PathFor(tenantId));
                return (GuiSettings?)new DataContractJsonSerializer(typeof(GuiSettings))
                    .ReadObject(stream) ?? new GuiSettings();
            } catch (Exception) {
                return new GuiSettings();
            }
        }

        public void Save(string tenantId) {
            try {
                string path = PathFor(tenantId);
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                using FileStream stream = File.Create(path);
                new DataContractJsonSerializer(typeof(GuiSettings)).WriteObject(stream, this);
            } catch (Exception) {
                // Preferences only — losing a write never stops the app.
            }
        }
    }

    /// <summary>Start at sign-in through the current user's Run key, one entry per tenant.</summary>
    public static class Autostart {
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        public const string Argument = "--autostart"; // read back by App.OnStartup

        private static string Name(string tenantId) => "Calralio-" + tenantId;

        public static bool IsEnabled(string tenantId) {
            using RegistryKey? run = Registry.CurrentUser.OpenSubKey(RunKey);
            return run?.GetValue(Name(tenantId)) is string;
        }

        public static void Set(string tenantId, bool on) {
            using RegistryKey run = Registry.CurrentUser.CreateSubKey(RunKey)!;
            if (on) {
                run.SetValue(Name(tenantId),
                    "\"" + System.Reflection.Assembly.GetExecutingAssembly().Location + "\" " + Argument);
            } else {
                run.DeleteValue(Name(tenantId), false);
            }
        }

    }
}

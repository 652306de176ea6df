/*
 * Starts the tray client once per tenant: a named mutex decides whether this process is the first,
 * and a later launch only sets a named "show" or "quit" event that the first instance's listener
 * thread turns into a UI action. The first instance then wires crash reporting, loads the tenant's
 * settings to pick language and theme, and builds the main window and tray. Only after that does
 * it start or reach the core process and attach the window to it. A language change replaces the
 * window instead of updating it, and exit goes through the window so the core is quit before the
 * tray and application go away.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Calralio.Core;
using Calralio.I18n;

namespace Calralio
{
    /// <summary>
    /// Startup wraps anything that can throw, so a stray exception is logged and reported
    /// instead of silently ending the process.
    /// </summary>
    public partial class App : Application
    {
        static App()
        {
            EmbeddedLibs.Install();
        }

        /// <summary>
        /// Held in a field for the process lifetime, because the held named mutex is what tells a
        /// later launch that an instance for this tenant already runs.
        /// </summary>
        private Mutex? singleInstance;
        private Tray? tray;
        private MainWindow? window;
        /// <summary>
        /// Set by the first report so at most one crash dialog is ever shown; later errors are only
        /// logged.
        /// </summary>
        private bool crashShown;

        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            var tenant = SafeTenantId();
            var quitArg = e.Args.Contains("--quit");

            // first is true only for the process that created the mutex. A --quit launch with no
            // running instance has nothing to tell, so it just exits, and a second launch signals
            // and exits without touching logs, settings or the core.
            singleInstance = new Mutex(true, "Local\\Calralio-" + tenant, out var first);
            if (!first || quitArg)
            {
                if (!first)
                {
                    Signal(tenant, quitArg ? "quit" : "show");
                }
                Shutdown();
                return;
            }

            ListenForSignals(tenant);
            SessionEnding += (_, ev) =>
            {
                // Read when the session ends, so it reaches whichever window is current then.
                // Starting DisconnectAsync on the thread pool lets its continuations run without
                // the UI thread blocked in Wait; a timeout or failure is ignored.
                var c = window?.Core;
                if (c == null) { return; }
                // Bounded wait for a clean disconnect before the OS ends the session.
                try { Task.Run(() => c.DisconnectAsync()).Wait(4000); } catch (Exception) { }
            };
            GuiLog.Init(tenant);
            Autostart.Refresh(tenant);

            DispatcherUnhandledException += (_, ev) =>
            {
                // Marking it handled keeps the dispatcher running after a UI-thread exception; the
                // AppDomain handler below cannot stop the process, so it reports as fatal.
                ev.Handled = true;
                ReportCrash(ev.Exception, fatal: false);
            };
            AppDomain.CurrentDomain.UnhandledException += (_, ev) =>
                ReportCrash(ev.ExceptionObject as Exception, fatal: true);
            TaskScheduler.UnobservedTaskException += (_, ev) =>
            {
                GuiLog.Error("未处理的后台异常：" + GuiLog.Brief(ev.Exception));
                // Marked observed so the runtime does not escalate it after it has been logged.
                ev.SetObserved();
            };

            var settings = GuiSettings.Load(tenant);
            // Language and theme are applied before any window is built, so the first window
            // already picks them up.
            L.Apply(settings.Language);
            ThemeManager.Apply(settings.Theme, settings.BrandColor);

            RenderGuard.Init();
            if (RenderGuard.PreviousDied()) { RenderGuard.ReportPrevious(); }
            RenderGuard.Mark();
            var autostart = e.Args.Contains(Autostart.Argument);

            window = NewWindow();
            RenderGuard.Watch(window);
            tray = new Tray(window, () => ExitApp());
            // Show before connecting so a slow core does not leave the user staring at nothing.
            if (!autostart)
            {
                window.Show();
            }
            else
            {
                // Signal "rendering survived startup" only once the window has really come up
                // at login; for a user who never opens it by clicking, that is this.
                var healthy = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
                healthy.Tick += (_, _) => { healthy.Stop(); if (!window.IsVisible) { RenderGuard.Disarm(); } };
                healthy.Start();
            }
            try
            {
                var c = window;
                var core = await CoreProcess.EnsureRunningAsync();
                await c.AttachAsync(core, autostart);
            }
            catch (Exception ex)
            {
                // Any failure, including the core not starting, brings the window up even for an
                // autostart launch and puts the message on it.
                window.Show();
                window.ShowFatal(ex.Message);
            }
        }

        private MainWindow NewWindow()
        {
            // Every window gets the same callbacks; tray is read when a callback fires, so a call
            // before the tray exists is skipped.
            return new MainWindow
            {
                ExitApp = () => ExitApp(),
                SwitchLanguage = SwitchLanguage,
                LogoLoaded = logo => tray?.SetLogo(logo),
                ConnectedChanged = on => tray?.SetConnected(on),
            };
        }

        /// <summary>New language needs fresh strings everywhere, so rebuild the window.</summary>
        private async void SwitchLanguage(string pref)
        {
            // Strings switch first so the new window is built with them.
            L.Apply(pref);
            var previous = window!;
            window = NewWindow();
            window.WindowStartupLocation = WindowStartupLocation.Manual;
            window.Left = previous.Left;
            window.Top = previous.Top;
            window.Width = previous.Width;
            window.Height = previous.Height;
            // The new window is shown and handed to the tray before the old one closes, so the
            // tray never points at a closed window; Retired is already true while the old one
            // closes.
            window.Show();
            tray!.SetWindow(window);
            previous.Retired = true;
            previous.Close();
            var c = window;
            var core = await CoreProcess.EnsureRunningAsync();
            await c.AttachAsync(core, false);
            window.Navigate("settings");
        }

        private async void ExitApp()
        {
            // The core is asked to quit before the tray icon is removed and the app shut down.
            await window!.QuitCoreAsync();
            tray!.Dispose();
            Shutdown();
        }

        private static EventWaitHandle SignalEvent(string tenant, string name)
            => new(false, EventResetMode.AutoReset, "Local\\Calralio-" + tenant + "-" + name);

        /// <summary>
        /// Sets the named event the first instance waits on; this process's handle is closed right
        /// after Set.
        /// </summary>
        private static void Signal(string tenant, string name)
        {
            using var ev = SignalEvent(tenant, name);
            ev.Set();
        }

        /// Lets a second launch (desktop icon, auto-start) bring the window forward instead of
        /// silently exiting. A thread, not ThreadPool — it blocks.
        private void ListenForSignals(string tenant)
        {
            // Index 0 is show and index 1 is quit, matching what WaitAny returns below.
            var events = new[] { SignalEvent(tenant, "show"), SignalEvent(tenant, "quit") };
            // A background thread, so the blocking wait never holds up the UI and does not keep
            // the process alive at shutdown.
            new Thread(() =>
            {
                for (;;)
                {
                    var which = WaitHandle.WaitAny(events);
                    // The action is marshalled to the UI thread; show can repeat any number of
                    // times, while the loop ends after a quit.
                    Dispatcher.BeginInvoke(() =>
                    {
                        if (which == 1) { ExitApp(); } else { tray?.ShowWindow(); }
                    });
                    if (which == 1) { return; }
                }
            })
            { IsBackground = true }.Start();
        }

        private void ReportCrash(Exception? ex, bool fatal)
        {
            // Always logged, even when no dialog follows; a null exception shows as "?" in the
            // dialog.
            GuiLog.Error((fatal ? "程序崩溃：" : "程序出错：") + GuiLog.Brief(ex));
            if (crashShown) { return; }
            crashShown = true;
            try
            {
                // OK opens the log folder; a failure in the dialog itself is swallowed, so
                // reporting never throws.
                if (MessageBox.Show(L.T("程序出错：%s", ex?.Message ?? "?") + "\n\n" + L.T("错误信息已保存到日志。点「确定」打开日志文件夹，可以把里面的文件发给客服。"),
                        window?.Title ?? "Calralio", MessageBoxButton.OKCancel, MessageBoxImage.Error) == MessageBoxResult.OK)
                {
                    GuiLog.OpenFolder();
                }
            }
            catch (Exception) { }
        }

        private static string SafeTenantId()
        {
            // Any failure falls back to "default", which then names the mutex, events, log and
            // settings folder.
            try { return CoreProcess.ReadTenantId(); } catch { return "default"; }
        }
    }
}

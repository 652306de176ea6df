/*
 * Turns launch-at-login on or off through a value under the current user's Run key, named per
 * tenant, whose data is the quoted path of the running executable plus the autostart flag. Refresh
 * only rewrites a value that already exists, so it never turns the feature on.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;

namespace Calralio
{
    /// <summary>
    /// Launch-at-login via the per-user Run key, with no service and no elevation.
    ///
    /// The value is the running executable + `--autostart`.
    /// </summary>
    public static class Autostart
    {
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

        /// Flag that marks a launch as unattended, so it boots in the tray instead of opening the
        /// window on the user's screen at every login. App.xaml.cs reads it at start.
        public const string Argument = "--autostart";

        private static string Name(string tenantId) => "Calralio-" + tenantId;

        public static bool IsEnabled(string tenantId)
        {
            using var run = Registry.CurrentUser.OpenSubKey(RunKey);
            // Only a string value counts as enabled; a missing key or value reads as off.
            return run?.GetValue(Name(tenantId)) is string;
        }

        /// <summary>
        /// Quoted so a path containing spaces stays one argument.
        /// </summary>
        private static string Command =>
            "\"" + Process.GetCurrentProcess().MainModule.FileName + $"\" {Argument}";

        public static void Set(string tenantId, bool on)
        {
            using var run = Registry.CurrentUser.CreateSubKey(RunKey);
            if (on) { run.SetValue(Name(tenantId), Command); }
            else { run.DeleteValue(Name(tenantId), throwOnMissingValue: false); }
        }

        /// Called at startup: if autostart is on, keep the recorded path current so an update
        /// or a move of the folder does not silently disable launch-at-login.
        public static void Refresh(string tenantId)
        {
            try
            {
                using var run = Registry.CurrentUser.OpenSubKey(RunKey, writable: true);
                // Compared case-insensitively, so a value differing only in letter case is left
                // alone; any registry error is ignored so startup goes on.
                if (run?.GetValue(Name(tenantId)) is string existing
                    && !string.Equals(existing, Command, StringComparison.OrdinalIgnoreCase))
                {
                    run.SetValue(Name(tenantId), Command);
                }
            }
            catch (Exception) { }
        }
    }
}

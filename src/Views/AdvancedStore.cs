/*
 * Loads and saves the advanced settings through the shell's core, and maps a rule target value to
 * a display label. Loading replaces null rule, chain and node arrays with empty ones. Saving
 * reconnects afterwards.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Calralio.I18n;
using Calralio.Controls;

namespace Calralio.Views {
    static class AdvancedStore {
        public static async Task<Core.AdvancedState> LoadAsync(MainWindow shell) {
            var state = await shell.Core.AdvancedAsync();
            // Empty arrays stand in for null, so callers can loop over these lists without null
            // checks.
            state.Settings.CustomRules = state.Settings.CustomRules ?? new Core.CustomRule[0];
            state.Settings.Chains = state.Settings.Chains ?? new Core.ChainRule[0];
            state.Nodes = state.Nodes ?? new string[0];
            return state;
        }

        public static async Task SaveAsync(MainWindow shell, Core.AdvancedSettings s) {
            await shell.Core.SaveAdvancedAsync(s);
            // Runs only after the save completes, so a reconnect picks up the saved settings.
            await shell.ReconnectIfConnectedAsync();
        }

        /// <summary>
        /// "direct" and "block" get their own labels; any other value, including null, gets the
        /// proxy label.
        /// </summary>
        public static string TargetText(string t) =>
            t == "direct" ? L.T("直连") : (t == "block" ? L.T("拒绝访问") : L.T("代理"));
    }

}

/*
 * Builds the settings page, which shows two groups of options. Simple preferences (TUN,
 * auto-connect, autostart, close action, theme, language) are read from shell.Settings in Refresh
 * and written back straight away through Save. Advanced LAN-sharing and rule summaries come from
 * AdvancedStore, loaded once per page show and drawn by RenderAdvanced. The loadingAdv, savingLan
 * and rendering flags keep a load, a save and a redraw from overwriting each other or firing the
 * toggle handler again. The About dialog is built entirely in code and handed to shell.ShowDialog.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Calralio.Controls;
using Calralio.Core;
using Calralio.I18n;

namespace Calralio.Views
{
    public partial class SettingsView : UserControl, IPage
    {
        private readonly MainWindow shell;
        /// <summary>
        /// Holds the shell.PageShows value seen by the last load; -1 forces a load on the first
        /// Refresh.
        /// </summary>
        private int shownAt = -1;
        /// <summary>
        /// Stays null until the first load succeeds; every LAN handler returns early while it is
        /// null.
        /// </summary>
        private AdvancedState? adv;        // 高级项（LAN 分享 + 自定义规则摘要）
        /// <summary>
        /// rendering is true only while RenderAdvanced sets LanSwitch.IsChecked, so Lan_Toggled can
        /// tell code changes from user clicks.
        /// </summary>
        private bool loadingAdv, savingLan, rendering;

        public SettingsView(MainWindow shell)
        {
            InitializeComponent();
            this.shell = shell;
        }

        // 就地展示：局域网分享 + 传输规则 + 出口规则，一个设置页全给
        private async System.Threading.Tasks.Task LoadAdvancedAsync()
        {
            // Skips the load while a save is running, so a half-saved state is not replaced by
            // what is on disk.
            if (loadingAdv || savingLan) return;
            loadingAdv = true;
            try
            {
                var a = await AdvancedStore.LoadAsync(shell);
                // A save may have started while this load was awaiting; its in-memory settings win
                // and the loaded copy is discarded.
                if (!savingLan) adv = a;
            }
            catch (Exception e) { shell.ShowToast(e.Message); }
            finally { loadingAdv = false; }
            // Runs even after a failed load, so the page still shows any earlier state.
            RenderAdvanced();
        }

        private void RenderAdvanced()
        {
            // Before the first successful load the controls keep their XAML defaults.
            if (adv is null) return;
            var s = adv.Settings;
            // Setting IsChecked raises the toggle event, which Lan_Toggled ignores while this flag
            // is set.
            rendering = true;
            LanSwitch.IsEnabled = true;
            LanSwitch.IsChecked = s.LanShare;
            rendering = false;
            LanDetail.Visibility = s.LanShare ? Visibility.Visible : Visibility.Collapsed;
            LanSub.Text = s.LanShare
                ? L.T("同一网络的设备在代理设置里填下面的地址")
                : L.T("让同一网络的手机、电脑通过本机上网");
            // 端口框：用户正在编辑时不改写，免得把输入顶没
            if (!LanPortBox.IsKeyboardFocused)
                LanPortBox.Text = s.LanPort.ToString();
            LanAddressText.Text = (LanAddress() ?? "—") + ":" + s.LanPort;
            RulesSub.Text = s.CustomRules.Length > 0
                ? L.T("%d 条自定义规则", s.CustomRules.Length)
                : L.T("默认规则 · 可添加自定义");
            // Chains may be null in stored settings, so it is treated as empty.
            var chains = s.Chains ?? new ChainRule[0];
            // The summary shows a count only when chaining is on and at least one rule is enabled;
            // otherwise it shows the prompt text.
            ChainSub.Text = !s.ChainEnabled || !chains.Any(c => c.Enabled)
                ? L.T("为节点绑定自己的出口")
                : L.T("%d 条出口规则已启用", chains.Count(c => c.Enabled));
        }

        // "局域网分享"开关切换立即生效（不走保存按钮）
        private async void Lan_Toggled(object sender, RoutedEventArgs e)
        {
            // Ignores the event raised by RenderAdvanced's own write to IsChecked.
            if (rendering) return;
            await SaveLanAsync();
        }

        // 端口框失焦才生效：逐字符生效会把半截输入当成新端口往内核里塞
        private async void LanPort_LostFocus(object sender, RoutedEventArgs e)
        {
            // Saves only when the trimmed text differs from the stored port, so tabbing through
            // the box unchanged writes nothing.
            if (adv is not null && LanPortBox.Text.Trim() != adv.Settings.LanPort.ToString())
                await SaveLanAsync();
        }

        /// <summary>
        /// Moving focus to the switch raises LostFocus on the port box, which then runs the normal
        /// save path.
        /// </summary>
        private void LanPort_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // 回车交给失焦去保存（不当场处理，免得保存弹窗搅了键盘流程）
            if (e.Key == System.Windows.Input.Key.Return) LanSwitch.Focus();
        }

        /// <summary>
        /// Validates the port, checks it is free when needed, updates the settings in memory and
        /// redraws, then writes them, putting the old values back if the write fails.
        /// </summary>
        private async System.Threading.Tasks.Task SaveLanAsync()
        {
            if (adv is null) return;
            var s = adv.Settings;
            // Rejects non-numbers and values outside 1–65535, e.g. "0" or "70000", and puts the
            // stored port back in the box.
            if (!int.TryParse(LanPortBox.Text.Trim(), out int port) || port < 1 || port > 65535)
            {
                shell.ShowToast(L.T("端口应为 1–65535"));
                LanPortBox.Text = s.LanPort.ToString();
                return;
            }
            // The switch has already changed visually, so its current state is the requested one.
            bool share = LanSwitch.IsChecked == true;
            // 开启分享、或改了端口时先确认端口有没有被占用：否则内核起不来就该让用户知道原因
            if (share && (!s.LanShare || port != s.LanPort))
            {
                string? taken = null;
                // A non-null result is used as the message explaining why the port is unusable; an
                // exception from the check is ignored and the port is treated as free.
                try { taken = await shell.Core.CheckLanPortAsync(port); } catch { }
                if (taken is not null)
                {
                    shell.ShowToast(taken);
                    // Redrawing from the unchanged settings flips the switch back, and the
                    // rendering flag keeps that from starting another save.
                    RenderAdvanced();       // 复位：端口还是那个端口，开关复位
                    return;
                }
            }
            // Kept so a failed write can restore both values together.
            var (oldShare, oldPort) = (s.LanShare, s.LanPort);
            s.LanShare = share;
            s.LanPort = port;
            RenderAdvanced();               // 先让界面跟上：开关不等到写盘
            // Blocks LoadAdvancedAsync from replacing adv while the write is in flight.
            savingLan = true;
            try { await AdvancedStore.SaveAsync(shell, s); }
            catch (Exception e) { (s.LanShare, s.LanPort) = (oldShare, oldPort); RenderAdvanced(); shell.ShowToast(e.Message); }
            finally { savingLan = false; }
        }

        private void LanCopy_Click(object sender, RoutedEventArgs e)
        {
            // Clipboard errors are ignored; the toast only appears if the copy succeeds.
            try { System.Windows.Clipboard.SetText(LanAddressText.Text); shell.ShowToast(L.T("已复制")); } catch { }
        }

        private void Rules_Click(object sender, RoutedEventArgs e) => shell.Push(new RulesView(shell));
        private void Chain_Click(object sender, RoutedEventArgs e) => shell.Push(new ChainView(shell));

        // 对外分享时给同网设备看的本机地址：优先真实局域网 IP
        private static string? LanAddress()
        {
            string? fallback = null;
            try
            {
                foreach (var nic in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
                {
                    // Interfaces that are down, or are neither Ethernet nor Wi-Fi, are skipped.
                    if (nic.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up) continue;
                    if (nic.NetworkInterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.Ethernet
                        && nic.NetworkInterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.Wireless80211) continue;
                    var props = nic.GetIPProperties();
                    // Adapters with no gateway are skipped, as they are unlikely to be the network
                    // other devices share.
                    if (props.GatewayAddresses.Count == 0) continue;
                    foreach (var u in props.UnicastAddresses)
                    {
                        if (u.Address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) continue;
                        var b = u.Address.GetAddressBytes();
                        // The 10/8, 172.16/12 and 192.168/16 private ranges return at once, as the
                        // address most likely reachable on the same LAN.
                        if (b[0] == 10 || (b[0] == 172 && b[1] >= 16 && b[1] < 32) || (b[0] == 192 && b[1] == 168)) return u.Address.ToString();
                        // Otherwise the first IPv4 outside 169.x (which includes link-local) and
                        // 198.18–198.19 is kept as a fallback.
                        if (fallback is null && b[0] != 169 && !(b[0] == 198 && (b[1] == 18 || b[1] == 19))) fallback = u.Address.ToString();
                    }
                }
            }
            catch { }
            // If enumeration throws, any fallback already found is still returned.
            return fallback;
        }

        /// <summary>
        /// A shortcut only; these settings are owned by the shell and shared with it.
        /// </summary>
        private GuiSettings S => shell.Settings;

        public void Refresh()
        {
            // Refresh also runs after each setting click, but the advanced state reloads only once
            // each time the page is shown.
            if (shownAt != shell.PageShows)
            {
                shownAt = shell.PageShows;
                _ = LoadAdvancedAsync();
            }
            TunSwitch.IsChecked = S.Tun;
            AutoConnectSwitch.IsChecked = S.AutoConnect;
            // Autostart is read from the system each time, not from saved settings, so the switch
            // shows the real state.
            AutostartSwitch.IsChecked = Autostart.IsEnabled(shell.TenantId);
            CloseActionText.Text = S.CloseToTray ? L.T("收起到系统托盘，保持连接") : L.T("退出程序并断开连接");
            ThemeText.Text = S.Theme == "light" ? L.T("浅色") : S.Theme == "dark" ? L.T("深色") : L.T("跟随系统");
            LanguageText.Text = LanguageName(S.Language);
            AboutTitle.Text = L.T("关于 %s", shell.Hello?.AppName ?? "Calralio");
        }

        /// <summary>
        /// Each simple setting is saved as soon as it changes, as there is no separate save button
        /// for these.
        /// </summary>
        private void Save() => S.Save(shell.TenantId);

        private async void Tun_Click(object sender, RoutedEventArgs e)
        {
            S.Tun = TunSwitch.IsChecked == true;
            Save();
            // TUN takes effect only on a new connection, so the shell reconnects if a connection
            // is open, then the page redraws.
            await shell.ReconnectIfConnectedAsync();
            Refresh();
        }

        private void AutoConnect_Click(object sender, RoutedEventArgs e)
        {
            S.AutoConnect = AutoConnectSwitch.IsChecked == true;
            Save();
        }

        private void Autostart_Click(object sender, RoutedEventArgs e)
        {
            // If Set throws, the following Refresh moves the switch back to the real autostart
            // state.
            try { Autostart.Set(shell.TenantId, AutostartSwitch.IsChecked == true); }
            catch (Exception ex) { shell.ShowToast(ex.Message); }
            Refresh();
        }

        private void CloseAction_Click(object sender, RoutedEventArgs e)
        {
            shell.ShowDialog(new ChoiceDialog(shell, L.T("关闭窗口时"),
                new[] { ("tray", L.T("收起到系统托盘"), L.T("保持连接，从托盘图标重新打开")),
                        ("exit", L.T("退出程序"), L.T("断开连接并退出")) },
                S.CloseToTray ? "tray" : "exit",
                v => { S.CloseToTray = v == "tray"; Save(); Refresh(); }));
        }

        private void Theme_Click(object sender, RoutedEventArgs e)
        {
            shell.ShowDialog(new ChoiceDialog(shell, L.T("外观"),
                new[] { ("system", L.T("跟随系统"), (string)null), ("light", L.T("浅色"), null), ("dark", L.T("深色"), null) },
                S.Theme, v => { S.Theme = v; Save(); shell.ApplyTheme(); }));
        }

        private void Logs_Click(object sender, RoutedEventArgs e) => shell.OpenLogs();

        private static string LanguageName(string pref)
        {
            // A null display name marks the follow-system entry; an unknown code also shows as
            // follow-system.
            foreach (var (code, name) in L.Choices)
                if (code == pref) return name ?? L.T("跟随系统");
            return L.T("跟随系统");
        }

        private void Language_Click(object sender, RoutedEventArgs e)
        {
            shell.ShowDialog(new ChoiceDialog(shell, L.T("语言"),
                L.Choices.Select(c => (c.Code, c.Name ?? L.T("跟随系统"), (string?)null)).ToArray(),
                S.Language, v =>
                {
                    // Choosing the current language does nothing, which avoids a needless language
                    // switch in the shell.
                    if (v == S.Language) return;
                    S.Language = v;
                    Save();
                    shell.SwitchLanguage?.Invoke(v);
                }));
        }

        private void Support_Click(object sender, RoutedEventArgs e) => shell.OpenSupport();

        private void About_Click(object sender, RoutedEventArgs e)
        {
            // A missing Info becomes an empty one, so the rows below for website, privacy and
            // terms are left out.
            var info = shell.Info ?? new Info();

            // 关闭按钮仍然贴右上角；其余内容整体居中
            var close = new Button
            {
                Style = (Style)FindResource("IconButton"), Content = Ui.Icon("IconClose", 14, "Muted"), ToolTip = L.T("关闭"),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            };
            close.Click += (s, a) => shell.CloseDialog();

            // 头部与底部列表宽度一致
            var body = new StackPanel();
            body.Children.Add(close);

            // --- 居中：Logo / 名称 / 口号 / 版本
            // 透明底的 Logo 衬白底居中显示；不透明的 Logo 铺满圆角方块；没有 Logo 时用主题色
            var headLogo = new Border { Width = 72, Height = 72, CornerRadius = new CornerRadius(18), HorizontalAlignment = System.Windows.HorizontalAlignment.Center, ClipToBounds = true, Margin = new Thickness(0, -14, 0, 0) };
            // A logo with transparent parts sits on white with 9 px of padding; an opaque logo
            // fills the rounded square; with no logo the accent color is shown.
            if (shell.Logo is BitmapSource transparent && !LogoShape.Opaque(transparent))
            {
                headLogo.Background = System.Windows.Media.Brushes.White;
                headLogo.Child = new System.Windows.Controls.Image { Source = transparent, Stretch = Stretch.Uniform, Margin = new Thickness(9) };
            }
            else if (shell.Logo is BitmapSource opaque) headLogo.Background = new ImageBrush(opaque) { Stretch = Stretch.UniformToFill };
            else headLogo.SetResourceReference(BackgroundProperty, "Accent");
            body.Children.Add(headLogo);
            var appName = shell.Hello?.AppName ?? "Calralio";
            var nameText = Ui.Text(appName, 22, "Text", FontWeights.SemiBold);
            nameText.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            nameText.Margin = new Thickness(0, 16, 0, 0);
            body.Children.Add(nameText);
            if (!string.IsNullOrWhiteSpace(shell.Hello?.Slogan))
            {
                var slogan = Ui.Muted(shell.Hello!.Slogan!, 13, true);
                slogan.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
                slogan.TextAlignment = System.Windows.TextAlignment.Center;
                slogan.Margin = new Thickness(0, 8, 0, 0);
                body.Children.Add(slogan);
            }
            // Falls back from the Info version to the shell's version, then to an empty string.
            var verName = info.VersionName ?? shell.Hello?.Version ?? "";
            // With a build code the line reads like "version 1.2 (42)"; with code 0 or less only
            // the name is shown.
            var version = Ui.Muted(info.VersionCode > 0 ? L.T("版本 %s（%d）", verName, info.VersionCode) : L.T("版本 %s", verName), 12);
            version.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            version.Margin = new Thickness(0, 14, 0, 20);
            body.Children.Add(version);

            // --- 底部链接列表：左图标、标题与副标题、右箭头；行间用 Ui.Divider 分隔
            var list = new StackPanel();
            // Adds one link row to the list, with a divider only before the second and later rows.
            void row(string icon, string text, string sub, Action click)
            {
                if (list.Children.Count > 0) list.Children.Add(Ui.Divider());
                // 图标放在圆角色块里
                var iconBox = new Border
                {
                    Width = 32, Height = 32, CornerRadius = new CornerRadius(8),
                    Margin = new Thickness(0, 0, 12, 0),
                    Child = Ui.Icon(icon, 16, "Text"),
                };
                iconBox.SetResourceReference(BackgroundProperty, "Bg");
                ((FrameworkElement)iconBox.Child).HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
                var chev = Ui.Icon("IconChevronRight", 13, "Muted");
                var content = new DockPanel();
                DockPanel.SetDock(iconBox, Dock.Left);
                DockPanel.SetDock(chev, Dock.Right);
                content.Children.Add(iconBox);
                content.Children.Add(chev);
                content.Children.Add(Ui.Stack(Ui.Text(text, 14, "Text", FontWeights.SemiBold), Ui.Muted(sub, 12)));
                var b = new Button { Style = (Style)FindResource("RowButton"), Content = content, Padding = new Thickness(16, 12, 16, 12) };
                b.Click += (s, a) => click();
                list.Children.Add(b);
            }
            if (!string.IsNullOrEmpty(info.Website)) row("IconGlobe", L.T("官方网站"), L.T("在浏览器中打开服务商官网"), () => shell.OpenUrl(info.Website));
            if (!string.IsNullOrEmpty(info.PrivacyUrl)) row("IconShield", L.T("隐私政策"), L.T("了解个人信息如何被收集和使用"), () => shell.OpenUrl(info.PrivacyUrl));
            if (!string.IsNullOrEmpty(info.TermsUrl)) row("IconFile", L.T("用户条款"), L.T("使用服务前请阅读"), () => shell.OpenUrl(info.TermsUrl));
            // The update row is always present, so the card is never empty.
            row("IconRefresh", L.T("检查更新"), L.T("当前版本 %s", verName), async () => await shell.CheckUpdateAsync(userInitiated: true));

            var card = new Border
            {
                CornerRadius = new CornerRadius(12), BorderThickness = new Thickness(1), Child = list,
                ClipToBounds = true, // CornerRadius 只管画框；裁成真圆角卡片（最后一行的色块才不冲出下圆角）
            };
            card.SetResourceReference(BorderBrushProperty, "Border");
            body.Children.Add(card);
            // The dialog stays open until the close button or the shell closes it.
            shell.ShowDialog(body, width: 440);
        }
    }
}

/*
 * Drives a two-step gift card dialog. The typed code first goes to the core's check call. The
 * answer fills the result panel with either a reward preview or, when the provider cannot preview,
 * a plain warning. Both paths end in a confirm button that calls the shared redeem routine, which
 * replaces the panel with the granted rewards and tells the shell the plan changed. Two separate
 * flags stop the check and the redeem from each overlapping with itself, and one error line under
 * the input reports failures from both steps.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Calralio.Core;
using Calralio.I18n;

namespace Calralio.Views
{
    /// <summary>用户自己填的礼品卡兑换码；先查可见权益，确认后才真正兑换。</summary>
    public class GiftCardView : StackPanel
    {
        /// <summary>
        /// The constructor is private, so this static method is the only way to create the view; it
        /// hands the new instance and the number 460 to the shell's dialog host.
        /// </summary>
        public static void Open(MainWindow shell) => shell.ShowDialog(new GiftCardView(shell), 460);

        /// <summary>
        /// Ui.Input keeps the hint text in Tag; the field is cleared only after a successful
        /// redemption.
        /// </summary>
        private readonly TextBox code = Ui.Input(L.T("请输入礼品卡兑换码"));
        private readonly TextBlock error = Ui.Error();
        /// <summary>
        /// Holds at most one box at a time: each check clears it before filling it, and a
        /// successful redemption clears it again for the success summary.
        /// </summary>
        private readonly StackPanel result = new();
        private readonly Button check;
        private readonly MainWindow Shell;
        /// <summary>
        /// busy guards the check request and redeeming guards the redeem request; they are
        /// separate, so a redeem can run while the check button is usable again.
        /// </summary>
        private bool busy;
        private bool redeeming;

        private GiftCardView(MainWindow shell)
        {
            Shell = shell;
            var close = new Button { Style = (Style)FindResource("IconButton"), Content = Ui.Icon("IconClose", 14, "Muted"), ToolTip = L.T("关闭") };
            close.Click += (_, _) => shell.CloseDialog();
            var header = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
            DockPanel.SetDock(close, Dock.Right);
            header.Children.Add(close);
            var title = DialogParts.Title(L.T("礼品卡兑换"));
            title.Margin = new Thickness(0);
            title.VerticalAlignment = VerticalAlignment.Center;
            header.Children.Add(title);
            Children.Add(header);
            var tip = Ui.Muted(L.T("礼品卡可增加余额、延长订阅时长、增加流量或兑换指定套餐，实际权益以卡片规则为准。"), wrap: true);
            tip.Margin = new Thickness(0, 0, 0, 16);
            Children.Add(tip);
            // The check button is added after the input and the error line, so its 14-unit top
            // margin sets it apart from whichever of them is visible.
            check = Ui.Primary(L.T("查看兑换权益"), Check_Click);
            check.HorizontalAlignment = HorizontalAlignment.Right;
            check.Margin = new Thickness(0, 14, 0, 0);
            Children.Add(code);
            Children.Add(error);
            Children.Add(check);
            result.Margin = new Thickness(0, 16, 0, 0);
            Children.Add(result);
            // 弹窗显示时把光标放进兑换码输入框
            Loaded += (_, _) => code.Focus();
        }

        /// <summary>
        /// Shared rounded panel for preview, warning and success content; the background is a
        /// resource reference, so it follows later changes to the Bg resource.
        /// </summary>
        private static Border Box(UIElement content)
        {
            var b = new Border { CornerRadius = new CornerRadius(10), Padding = new Thickness(16, 14, 16, 14), Child = content };
            b.SetResourceReference(Border.BackgroundProperty, "Bg");
            return b;
        }

        private async void Check_Click(object sender, RoutedEventArgs e)
        {
            // Blank or whitespace-only input is rejected before the busy test, so this message
            // appears even while a check is in flight.
            string c = code.Text.Trim();
            if (c.Length == 0) { Ui.ShowError(error, L.T("请输入兑换码")); return; }
            if (busy) return;
            busy = true;
            check.IsEnabled = false;
            Ui.ShowError(error, null);
            // The old preview and error are removed before the request, so no confirm button for
            // an earlier code stays on screen.
            result.Children.Clear();
            // An auth-kind CoreException sends the user to the shell's auth flow without filling
            // the error line; any other exception's message is shown under the input.
            try
            {
                GiftPreview p = await Shell.Core.GiftCheckAsync(c);
                // When Supported is false the preview is skipped; the return still passes through
                // finally, so busy is reset and the button is re-enabled.
                if (!p.Supported) { ConfirmWithoutPreview(c); return; }
                ShowPreview(c, p);
            }
            catch (CoreException x) when (x.Kind == "auth") { Shell.ShowAuth(); }
            catch (Exception x) { Ui.ShowError(error, x.Message); }
            finally { busy = false; check.IsEnabled = true; }
        }

        private void ConfirmWithoutPreview(string c)
        {
            // The button disables itself on its first click, so this path offers a single attempt;
            // the redeeming flag in RedeemAsync is a second guard.
            var confirm = Ui.Primary(L.T("确认兑换"), async (s, _) =>
            {
                ((Button)s).IsEnabled = false;
                await RedeemAsync(c);
            });
            confirm.Margin = new Thickness(0, 14, 0, 0);
            confirm.HorizontalAlignment = HorizontalAlignment.Left;
            result.Children.Add(Box(Ui.Stack(
                Ui.Text(L.T("兑换码 %s", c), 15, "Text", FontWeights.SemiBold),
                Ui.Muted(L.T("服务商不支持兑换前预览，确认后权益会立即发放到账户，且无法撤销。"), wrap: true),
                confirm)));
        }

        private void ShowPreview(string c, GiftPreview p)
        {
            // The optional type name and description are added only when they are non-empty.
            var body = Ui.Stack(Ui.Text(p.Name, 16, "Text", FontWeights.SemiBold));
            if (!string.IsNullOrEmpty(p.TypeName)) body.Children.Add(Ui.Muted(p.TypeName));
            if (!string.IsNullOrEmpty(p.Description)) body.Children.Add(Ui.Muted(p.Description, wrap: true));
            body.Children.Add(Ui.Divider(10, 12));
            // Mystery cards replace the reward list with a notice; the expiry row and the
            // redeemability part below still apply to them.
            if (p.Mystery) body.Children.Add(Ui.Muted(L.T("神秘礼品卡：兑换后揭晓奖励。"), wrap: true));
            else
                foreach (var r in Rewards(p.Rewards))
                    body.Children.Add(Ui.KeyValue(r.Key, r.Value, "Good"));
            // The expiry row appears only for a positive timestamp; zero means no row.
            if (p.ExpiresAt > 0) body.Children.Add(Ui.KeyValue(L.T("兑换截止"), Format.Date(p.ExpiresAt)));
            // When CanRedeem is false no confirm button is built, and the server's Reason is shown
            // in the Danger color, with a generic message when Reason is empty.
            if (!p.CanRedeem)
            {
                var reason = Ui.Muted(string.IsNullOrEmpty(p.Reason) ? L.T("此兑换码当前不可兑换。") : p.Reason, wrap: true);
                reason.SetResourceReference(TextBlock.ForegroundProperty, "Danger");
                body.Children.Add(reason);
            }
            else
            {
                // This button stays enabled, so repeated clicks rely on the redeeming flag to send
                // only one request.
                var confirm = Ui.Primary(L.T("确认兑换"), async (_, _) => await RedeemAsync(c));
                confirm.Margin = new Thickness(0, 8, 0, 0);
                body.Children.Add(confirm);
            }
            result.Children.Add(Box(body));
        }

        private async Task RedeemAsync(string c)
        {
            // A second call while a redemption is running returns at once without touching the UI.
            if (redeeming) return;
            redeeming = true;
            try
            {
                GiftResult r = await Shell.Core.GiftRedeemAsync(c);
                // The panel is cleared only after the core accepts the code; on failure the
                // preview or warning stays and the error line shows the message.
                result.Children.Clear();
                var body = Ui.Stack(Ui.Icon("IconCheck", 26, "Good"),
                    Ui.Text(L.T("兑换成功"), 16, "Text", FontWeights.SemiBold));
                ((FrameworkElement)body.Children[0]).HorizontalAlignment = HorizontalAlignment.Left;
                ((FrameworkElement)body.Children[1]).Margin = new Thickness(0, 10, 0, 10);
                foreach (var x in Rewards(r.Rewards)) body.Children.Add(Ui.KeyValue(x.Key, x.Value, "Good"));
                if (!string.IsNullOrEmpty(r.Message)) body.Children.Add(Ui.Muted(r.Message, wrap: true));
                body.Children.Add(Ui.Muted(L.T("套餐与节点正在同步。"), wrap: true));
                result.Children.Add(Box(body));
                // The code is cleared and AfterPlanChange is called only on success, after the
                // summary is already on screen.
                code.Clear();
                Shell.AfterPlanChange();
            }
            catch (Exception x) { Ui.ShowError(error, x.Message); }
            finally { redeeming = false; }
        }

        /// <summary>
        /// Turns a reward record into label and value rows, skipping zero and negative amounts; a
        /// null record yields no rows. A record with 1073741824 traffic bytes and 30 expire days
        /// gives two rows, each value prefixed with "+ ": the byte count formatted by Format.Bytes
        /// and the localized 30-day text. A traffic amount together with a traffic reset gives two
        /// rows under the same label.
        /// </summary>
        private static IEnumerable<KeyValuePair<string, string>> Rewards(GiftRewards r)
        {
            if (r == null) yield break;
            if (r.Balance > 0) yield return new(L.T("账户余额"), "+ " + Format.Money(r.Balance));
            if (r.TrafficBytes > 0) yield return new(L.T("流量"), "+ " + Format.Bytes(r.TrafficBytes));
            if (r.ExpireDays > 0) yield return new(L.T("订阅时长"), "+ " + L.T("%d 天", r.ExpireDays));
            if (r.DeviceLimit > 0) yield return new(L.T("设备数"), "+ " + r.DeviceLimit);
            if (r.ResetTraffic) yield return new(L.T("流量"), L.T("重置本周期流量"));
            // The plan name passes through Html.Plain before display, and the day count is
            // appended after " · " only when PlanDays is positive.
            if (!string.IsNullOrEmpty(r.PlanName))
                yield return new(L.T("套餐"), Html.Plain(r.PlanName) + (r.PlanDays > 0 ? " · " + L.T("%d 天", r.PlanDays) : ""));
        }
    }
}

/*
 * Shows a deposit dialog with six preset amounts and a free-entry box, turns the entry into cents,
 * creates a deposit order and opens the cashier for it. The text box is the only source of the
 * amount. A preset chip writes its value into the box, and every text change hides the error and
 * redraws the chips, so the chip equal to the entry is highlighted.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Calralio.Core;
using Calralio.I18n;

namespace Calralio.Views
{
    /// <summary>
    /// 充值弹窗：选预设金额或自定义，下单后进入支付收银台。
    /// </summary>
    public class DepositDialog : StackPanel
    {
        /// <summary>
        /// Whole currency units. They are multiplied by 100 wherever they are compared with cents.
        /// </summary>
        private static readonly int[] Presets = { 10, 30, 50, 100, 200, 500 };
        private readonly MainWindow shell;
        private readonly TextBox amount = Ui.Input(L.T("输入充值金额"));
        private readonly TextBlock error = DialogParts.Error();
        private readonly UniformGrid chips = new UniformGrid { Columns = 3, Margin = new Thickness(0, 4, 0, 12) };

        public DepositDialog(MainWindow shell, long balance)
        {
            this.shell = shell;
            Children.Add(DialogParts.Title(L.T("充值余额")));
            Children.Add(DialogParts.Body(L.T("当前余额 %s", Format.Money(balance))));
            Children.Add(chips);
            Children.Add(DialogParts.Label(L.T("其他金额"), 0));
            amount.MaxLength = 9;
            amount.TextChanged += (s, e) => { error.Visibility = Visibility.Collapsed; DrawChips(); };
            Children.Add(amount);
            var note = DialogParts.Body(L.T("充值金额进入账户余额，可抵扣套餐订单；服务商如有充值赠送，会在下一步显示到账金额。"));
            note.Margin = new Thickness(0, 12, 0, 0);
            Children.Add(note);
            Children.Add(error);
            var pay = DialogParts.Primary(L.T("去支付"));
            var cancel = DialogParts.Secondary(L.T("取消"));
            cancel.Click += (s, e) => shell.CloseDialog();
            pay.Click += async (s, e) =>
            {
                var cents = ParseCents(amount.Text);
                if (cents == null)
                {
                    ShowError(L.T("请输入大于 0 的金额，最多保留两位小数。"));
                    return;
                }
                // Both buttons stay disabled while the request runs, so the order cannot be
                // created twice or the dialog closed midway.
                pay.IsEnabled = cancel.IsEnabled = false;
                pay.Content = L.T("正在创建订单…");
                try
                {
                    var order = await shell.Core.DepositAsync(cents.Value);
                    shell.CloseDialog();
                    // With autoPay off, the cashier waits for the user. Passing -1 lets it choose
                    // the first payment method.
                    shell.Push(new CashierView(shell, order.TradeNo, -1L, false));
                }
                catch (Exception ex)
                {
                    // On failure the button gets its text back and both buttons work again, so the
                    // user can retry.
                    ShowError(ex.Message);
                    pay.Content = L.T("去支付");
                    pay.IsEnabled = cancel.IsEnabled = true;
                }
            };
            Children.Add(DialogParts.Buttons(cancel, pay));
            DrawChips();
        }

        private void ShowError(string text)
        {
            error.Text = text;
            error.Visibility = Visibility.Visible;
        }

        private void DrawChips()
        {
            chips.Children.Clear();
            var current = ParseCents(amount.Text);
            foreach (var preset in Presets)
            {
                var text = Format.Money(preset * 100L);
                // The click only sets the text. The TextChanged handler then redraws the chips and
                // the highlight.
                RoutedEventHandler click = (s, e) => amount.Text = preset.ToString(CultureInfo.InvariantCulture);
                // For example, typing "50" gives 5000 cents, which equals 50 × 100, so that chip
                // is drawn as primary.
                var chip = current == preset * 100L ? Ui.Primary(text, click) : Ui.Secondary(text, click);
                chip.Margin = new Thickness(0, 0, 8, 8);
                chips.Children.Add(chip);
            }
        }

        /// <summary>把输入文本解析为以分计的金额，无效返回 null。</summary>
        private static long? ParseCents(string text)
        {
            // Strips both yuan signs, so "¥12.5" parses the same as "12.5".
            text = (text ?? "").Trim().Replace("¥", "").Replace("￥", "");
            // Only a decimal point is allowed, so signs and group separators fail, which rejects
            // "-5" and "1,000". The invariant culture fixes '.' as the decimal separator.
            if (!decimal.TryParse(text, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var value))
            {
                return null;
            }
            var cents = value * 100m;
            // "12.345" gives 1234.5 cents, which is not whole, and "0" gives zero, so both return
            // null. Anything above 100,000,000 cents is rejected too.
            if (cents <= 0 || cents != decimal.Truncate(cents) || cents > 100_000_000)
            {
                return null;
            }
            return (long)cents;
        }
    }
}

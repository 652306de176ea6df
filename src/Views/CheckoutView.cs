/*
 * Builds the checkout page for one store plan, with the plan's description on the left and the
 * billing period, payment method, coupon, price breakdown and order button on the right. The
 * constructor lays out the controls, and LoadMethods fills in payment methods. Render rebuilds the
 * period tiles, method tiles and summary from the fields period, method, coupon and busy, and
 * every selection change calls it again. Ordering goes through Submit_Click, which may ask for
 * confirmation, and then PlaceAsync. The file also holds a static coming-soon page whose Refresh
 * shows its website button only when the shell has a website address.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Calralio.Core;
using Calralio.Controls;
using Calralio.I18n;

namespace Calralio.Views
{
    /// <summary>Place an order.</summary>
    public class CheckoutView : SubPage
    {
        private readonly StorePlan plan;
        private readonly WrapPanel periods = new WrapPanel();
        private readonly WrapPanel methods = new WrapPanel();
        private readonly StackPanel summary = new StackPanel();
        private readonly TextBox couponBox = Ui.Input(L.T("输入优惠码"));
        private readonly TextBlock couponState = Ui.Muted("", 12);
        private readonly TextBlock error = Ui.Error();
        private readonly Button submit;
        private readonly TextBlock total = Ui.Text("", 28, "Text", FontWeights.SemiBold);
        private PayMethod[] payMethods;
        /// <summary>
        /// Holds the Id of the chosen payment method, and -1 means none is chosen yet; Render only
        /// enables ordering without a due of zero when this is above 0.
        /// </summary>
        private long method = -1;
        /// <summary>
        /// Starts as the key of the period picked by StoreView.FromPrice and can be null, which
        /// keeps the order button disabled.
        /// </summary>
        private string period;
        private Coupon coupon;
        private bool busy;

        public CheckoutView(MainWindow shell, StorePlan plan) : base(shell, L.T("确认订单"))
        {
            this.plan = plan;
            // Both the null-conditional here and the null case of FromPrice leave period null when
            // no price applies.
            period = StoreView.FromPrice(plan)?.Key;
            submit = Ui.Primary(L.T("立即下单"), Submit_Click);
            submit.Height = 42;
            submit.MinWidth = 150;

            var detail = Ui.Text("", 18, "Text", FontWeights.SemiBold);
            Html.Inline(detail, plan.Name);
            var left = Ui.Stack(detail);
            var features = new StackPanel { Margin = new Thickness(0, 14, 0, 0) };
            if (!string.IsNullOrWhiteSpace(plan.Content))
            {
                features.Children.Add(Html.Block(plan.Content, 12, "Muted"));
            }
            else
            {
                // Plain feature rows are used only when the plan has no HTML content, and a null
                // feature list adds nothing.
                foreach (var item in plan.Features ?? Array.Empty<string>())
                {
                    var row = Ui.Muted(item, 12);
                    row.Margin = new Thickness(0, 0, 0, 8);
                    features.Children.Add(row);
                }
            }
            left.Children.Add(features);

            var apply = Ui.Secondary(L.T("使用"), Coupon_Click);
            apply.Height = 42;
            apply.Margin = new Thickness(8, 0, 0, 0);
            DockPanel.SetDock(apply, Dock.Right);
            var couponRow = new DockPanel();
            // The button is added before the text box so that the last DockPanel child, the box,
            // fills the remaining width.
            couponRow.Children.Add(apply);
            couponRow.Children.Add(couponBox);

            var footer = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };
            DockPanel.SetDock(submit, Dock.Right);
            footer.Children.Add(submit);
            footer.Children.Add(Ui.Stack(Ui.Muted(L.T("应付金额"), 12), total));

            var right = Ui.Stack(
                Section(L.T("付款周期")), periods,
                Section(L.T("支付方式")), methods,
                Section(L.T("优惠码")), couponRow, couponState,
                Ui.Divider(16, 14), summary,
                Ui.Divider(4, 14), footer,
                error);

            var grid = new Grid();
            var leftCard = Ui.Card(left);
            leftCard.VerticalAlignment = VerticalAlignment.Top;
            grid.Children.Add(leftCard);
            var rightCard = Ui.Card(right);
            grid.Children.Add(rightCard);
            // At 700 or wider the cards sit side by side in star columns 1 and 1.25 with a 16-unit
            // gap; narrower, they stack in two auto rows with a 16-unit top margin on the right
            // card. The left card always stays at row 0, column 0.
            void Layout(double width)
            {
                var row = width >= 700;
                grid.ColumnDefinitions.Clear();
                grid.RowDefinitions.Clear();
                if (row)
                {
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.25, GridUnitType.Star) });
                    Grid.SetColumn(rightCard, 2);
                    Grid.SetRow(rightCard, 0);
                    rightCard.Margin = new Thickness(0);
                }
                else
                {
                    grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                    grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                    Grid.SetColumn(rightCard, 0);
                    Grid.SetRow(rightCard, 1);
                    rightCard.Margin = new Thickness(0, 16, 0, 0);
                }
            }

            // The grid has no size yet when this runs, so the first layout is chosen from the
            // shell width less 212.
            Layout(Shell.ActualWidth - 212);
            grid.SizeChanged += (s, e) =>
            {
                // Rebuilding only when the width crosses 700 skips work on resizes that keep the
                // same arrangement.
                if (e.WidthChanged && (e.PreviousSize.Width >= 700) != (e.NewSize.Width >= 700))
                {
                    Layout(e.NewSize.Width);
                }
            };
            Body.Children.Add(grid);
            LoadMethods();
        }

        private static TextBlock Section(string text)
        {
            var block = Ui.Text(text, 13, "Text", FontWeights.SemiBold);
            block.Margin = new Thickness(0, 6, 0, 10);
            return block;
        }

        /// <summary>
        /// Shell.Fetch gets a cached and a live loader under the key "paymethods" with a 30-minute
        /// lifetime, and each value it hands back replaces payMethods and re-renders. A null live
        /// result becomes an empty array, so Render shows the "no online payment" note rather than
        /// the loading text.
        /// </summary>
        private async void LoadMethods()
        {
            try
            {
                await Shell.Fetch(
                    "paymethods",
                    TimeSpan.FromMinutes(30),
                    Shell.Core.CachedPaymentMethodsAsync,
                    async () => await Shell.Core.PaymentMethodsAsync() ?? new PayMethod[0],
                    value =>
                    {
                        payMethods = value;
                        if (value.Length > 0 && method < 0) method = value[0].Id;
                        Render();
                    });
            }
            catch (Exception e)
            {
                // A failure shows an error only when no methods are on screen, so an earlier
                // cached list stays usable.
                if (payMethods == null || payMethods.Length == 0)
                    Ui.ShowError(error, L.T("支付方式加载失败：%s", e.Message));
            }
            // When methods arrived but none is selected yet, the first one is selected, so a due
            // amount can be paid without an extra click.
            if (payMethods != null && payMethods.Length > 0 && method < 0)
            {
                method = payMethods[0].Id;
            }
            Render();
        }

        /// <summary>
        /// Gives the amount of the selected period, or 0 when no period key matches or the plan has
        /// no periods.
        /// </summary>
        private long Price => plan.Periods?.FirstOrDefault(p => p.Key == period)?.Amount ?? 0;

        public override void Refresh() => Render();

        private void Render()
        {
            periods.Children.Clear();
            // The "reset_price" period is left out of the tiles, so it can only be the selected
            // period if it was the starting one.
            foreach (var p in (plan.Periods ?? Array.Empty<PlanPeriod>()).Where(p => p.Key != "reset_price"))
            {
                var body = Ui.Stack(Ui.Muted(L.T(p.Label), 12, false), Ui.Text(Format.Money(p.Amount), 15, "Text", FontWeights.SemiBold));
                periods.Children.Add(Ui.Tile(body, p.Key == period, (s, e) =>
                {
                    period = p.Key;
                    // Switching period drops the applied coupon, so the user has to apply it again
                    // for the new price.
                    coupon = null;
                    couponState.Text = "";
                    Render();
                }, 110));
            }
            methods.Children.Clear();
            if (payMethods == null)
            {
                methods.Children.Add(Ui.Muted(L.T("正在加载支付方式…"), 12));
            }
            else if (payMethods.Length == 0)
            {
                methods.Children.Add(Ui.Muted(L.T("服务商还没有配置在线支付，余额足够时仍可下单。"), 12));
            }
            else foreach (var m in payMethods)
            {
                var label = m.Name + (m.FeePercent > 0 ? L.T("（手续费 %s%%）", m.FeePercent) : "");
                methods.Children.Add(Ui.Tile(Ui.Text(label, 13), m.Id == method, (s, e) =>
                {
                    method = m.Id;
                    Render();
                }));
            }

            var price = Price;
            // A coupon of Type 2 is a percentage with integer division, so a price of 1500 at
            // value 20 gives 300. Any other type is a fixed amount capped at the price, so value
            // 2000 on price 1500 gives 1500.
            var discount = coupon == null ? 0 : coupon.Type == 2
                ? price * coupon.Value / 100
                : Math.Min(price, coupon.Value);
            // Account balance covers at most what remains after the discount. For example, price
            // 1500, discount 300 and balance 2000 use 1200 of the balance and leave 0 due.
            var balance = Math.Min(Shell.Account?.Balance ?? 0, Math.Max(0, price - discount));
            var due = Math.Max(0, price - discount - balance);
            summary.Children.Clear();
            summary.Children.Add(Ui.KeyValue(L.T("套餐金额"), Format.Money(price)));
            if (discount > 0) summary.Children.Add(Ui.KeyValue(L.T("优惠抵扣"), "− " + Format.Money(discount), "Good"));
            if (balance > 0) summary.Children.Add(Ui.KeyValue(L.T("余额自动抵扣"), "− " + Format.Money(balance), "Good"));
            total.Text = Format.Money(due);
            // Ordering needs a period and a payment method, but a due of zero can be ordered
            // without a method because balance and discount cover it.
            submit.IsEnabled = !busy && period != null && (due == 0 || method > 0);
        }

        private async void Coupon_Click(object sender, RoutedEventArgs e)
        {
            var code = couponBox.Text.Trim();
            // An empty or whitespace-only code does nothing and leaves any applied coupon as it
            // is.
            if (code.Length == 0) return;
            try
            {
                // The coupon is checked against this plan's Id, and an error message from the
                // check is shown as it is.
                coupon = await Shell.Core.CheckCouponAsync(code, plan.Id);
                couponState.Text = L.T("已使用优惠码：%s", string.IsNullOrEmpty(coupon.Name) ? coupon.Code : coupon.Name);
                couponState.SetResourceReference(TextBlock.ForegroundProperty, "Good");
            }
            catch (Exception ex)
            {
                coupon = null;
                couponState.Text = ex.Message;
                couponState.SetResourceReference(TextBlock.ForegroundProperty, "Danger");
            }
            // The status line gets its top spacing only once it has been filled.
            couponState.Margin = new Thickness(0, 6, 0, 0);
            Render();
        }

        private void Submit_Click(object sender, RoutedEventArgs e)
        {
            var account = Shell.Account;
            // The user must confirm only when the account already has a working plan and this plan
            // is not the current one. The dialog then starts the order itself.
            if (account != null && account.HasPlan && account.State == "ok" && !plan.Current)
            {
                Shell.ShowDialog(
                    new ConfirmDialog(
                        Shell,
                        L.T("确认更换套餐？"),
                        L.T("新套餐「%s」生效后，当前「%s」将失效。", Html.Plain(plan.Name), Html.Plain(account.PlanName)),
                        L.T("确认更换并下单"),
                        () => PlaceAsync()),
                    420);
                return;
            }
            // The returned task is not awaited, because PlaceAsync catches its own errors and
            // resets the busy state.
            PlaceAsync();
        }

        private async Task PlaceAsync()
        {
            // The busy flag blocks a second order while one is in flight, for example a second
            // click or a confirm coming in at the same time.
            if (busy) return;
            busy = true;
            submit.IsEnabled = false;
            submit.Content = L.T("正在下单…");
            Ui.ShowError(error, null);
            try
            {
                var order = await Shell.Core.PlaceOrderAsync(plan.Id, period, coupon?.Code);
                // Dropping the cached "orders" entry makes the orders list reload and include the
                // new order.
                Shell.Forget("orders");
                // Some orders finish at once without payment; the page then runs the plan-change
                // follow-up and goes back without opening the cashier.
                if (order.ResetDirect)
                {
                    Shell.ShowToast(L.T("流量已重置，正在同步节点"));
                    Shell.AfterPlanChange();
                    Shell.Back();
                    return;
                }
                // The cashier gets the trade number and the selected method, which may still be -1
                // when nothing was due.
                Shell.Replace(new CashierView(Shell, order.TradeNo, method));
            }
            catch (CoreException auth) when (auth.Kind == "auth")
            {
                Shell.ShowAuth();
            }
            catch (Exception ex)
            {
                Ui.ShowError(error, ex.Message);
            }
            finally
            {
                busy = false;
                submit.Content = L.T("立即下单");
                // Render works out the button's enabled state again from busy, period, method and
                // the due amount.
                Render();
            }
        }
    }

    /// <summary>Static placeholder page.</summary>
    public class ComingSoonView : Grid, IPage
    {
        private readonly MainWindow shell;
        private readonly Button website;

        public ComingSoonView(MainWindow shell, string title, string text)
        {
            this.shell = shell;
            var stack = new StackPanel { Margin = new Thickness(24, 16, 24, 20) };
            // Resources such as "H1", "Card", "IconClock", "MutedText" and "SecondaryButton" are
            // looked up with FindResource, which throws when a key cannot be found.
            stack.Children.Add(new TextBlock { Text = title, Style = (Style)FindResource("H1"), Margin = new Thickness(0, 4, 0, 20) });
            var card = new Border { Style = (Style)FindResource("Card"), Padding = new Thickness(24, 40, 24, 32) };
            var inner = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
            var icon = new Icon { Data = (System.Windows.Media.Geometry)FindResource("IconClock"), Size = 28, HorizontalAlignment = HorizontalAlignment.Center };
            icon.SetResourceReference(Control.ForegroundProperty, "Muted");
            inner.Children.Add(icon);
            inner.Children.Add(new TextBlock { Text = L.T("即将推出"), FontSize = 16, FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 12, 0, 6) });
            inner.Children.Add(new TextBlock { Text = text, Style = (Style)FindResource("MutedText"), TextAlignment = TextAlignment.Center });
            website = new Button { Content = L.T("打开官网"), Style = (Style)FindResource("SecondaryButton"), Margin = new Thickness(0, 18, 0, 0), HorizontalAlignment = HorizontalAlignment.Center };
            // The website is read at click time, so a later change to shell.Info applies without
            // rebuilding the page.
            website.Click += (s, e) => shell.OpenUrl(shell.Info?.Website);
            inner.Children.Add(website);
            card.Child = inner;
            stack.Children.Add(card);
            Children.Add(stack);
        }

        public void Refresh() => website.Visibility = string.IsNullOrEmpty(shell.Info?.Website) ? Visibility.Collapsed : Visibility.Visible;
    }
}

/*
 * Loads an order and the payment methods, shows the amount, method tiles and actions, and hands
 * payment to a browser gateway while a timer polls for the result. Load fills the fields, then
 * either leaves the page for an order that is no longer pending or calls Render, and may start Pay
 * on its own. Pay checks out and, unless the order is reported paid at once, opens the gateway URL
 * and starts the 10-second timer that drives PollAsync. Render rebuilds the whole body from the
 * fields, so every state change is followed by a Render call. Done and CancelOrder both stop the
 * timer and move the shell to another page.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using Calralio.Core;
using Calralio.I18n;

namespace Calralio.Views
{
    /// <summary>
    /// 桌面版收银台：选择付款方式，把浏览器支付网关打开。
    /// </summary>
    public class CashierView : SubPage
    {
        private readonly string tradeNo;
        private readonly bool autoPay;

        /// <summary>
        /// Chosen payment method id. Zero or below means none is chosen yet, and Load then takes
        /// the first listed method.
        /// </summary>
        private long method;
        private Order order;
        private PayMethod[] methods;
        private string loadError;
        /// <summary>
        /// paying blocks re-entry into Pay, launched is set once the gateway page has been opened,
        /// polling selects the waiting text, and done lets Done run only once.
        /// </summary>
        private bool paying;
        private bool launched;
        private bool polling;
        private bool done;
        /// <summary>
        /// Timer ticks since the last launch. PollAsync gives up after 180 ticks, which at the
        /// 10-second interval is 30 minutes.
        /// </summary>
        private int tries;
        private readonly DispatcherTimer poll = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };

        public CashierView(MainWindow shell, string tradeNo, long method = -1, bool autoPay = true)
            : base(shell, L.T("支付订单"), L.T("完成付款后会自动更新套餐与节点"))
        {
            this.tradeNo = tradeNo;
            this.method = method;
            this.autoPay = autoPay;
            poll.Tick += async (s, e) => await PollAsync();
            // Stopping on Unloaded keeps a view that is no longer shown from querying the order.
            Unloaded += (s, e) => poll.Stop();
            Load();
        }

        private async void Load()
        {
            try
            {
                order = await Shell.Core.OrderAsync(tradeNo);
                // The method list is fetched only once, so the Retry button reloads the order but
                // reuses any list already loaded.
                if (methods == null)
                {
                    methods = await Shell.Core.PaymentMethodsAsync() ?? new PayMethod[0];
                }
                // A method passed in by the caller is kept. Otherwise the first method becomes the
                // default, so the pay button can be enabled.
                if (method <= 0 && methods.Length > 0)
                {
                    method = methods[0].Id;
                }
                loadError = null;
            }
            catch (CoreException e) when (e.Kind == "auth")
            {
                // On an auth failure the login page is shown and nothing is rendered.
                Shell.ShowAuth();
                return;
            }
            catch (Exception e)
            {
                // The order keeps its earlier value. If it is still null, Render shows an error
                // tile whose Retry button calls Load again.
                loadError = e.Message;
            }
            // Runs only after the try/catch, so a settled order leaves this page whether or not
            // the method list loaded.
            if (order != null && !order.Pending)
            {
                // 订单已不在待支付状态：付清则入账，否则交回详情页显示当前状态
                if (order.Paid)
                {
                    Done();
                }
                else
                {
                    Shell.Replace(new OrderDetailView(Shell, tradeNo));
                }
                return;
            }
            Render();
            // Auto-pay needs a positive total and a chosen method, and fires only before the first
            // launch. Free orders always wait for the user to confirm.
            if (autoPay && order != null && order.Total > 0 && method > 0 && !launched)
            {
                Pay();
            }
        }

        /// <summary>
        /// A zero total means the balance covers the whole order. The page then offers balance
        /// confirmation and hides the method tiles.
        /// </summary>
        private bool Free => order != null && order.Total == 0;

        private void Render()
        {
            Body.Children.Clear();
            if (order == null)
            {
                Body.Children.Add(loadError == null
                    ? Ui.Empty("IconFile", L.T("正在加载订单…"), L.T("请稍候。"))
                    : Ui.Empty("IconAlert", L.T("订单加载失败"), loadError, L.T("重试"), Load));
                return;
            }
            var wrap = new StackPanel();

            var head = new DockPanel { Margin = new Thickness(0, 0, 0, 16) };
            var total = Ui.Stack(Ui.Muted(Free ? L.T("余额支付") : L.T("待支付金额"), 12, true),
                Ui.Text(Format.Money(Free ? order.Balance : order.Total), 30, "Text", FontWeights.SemiBold));
            total.HorizontalAlignment = HorizontalAlignment.Right;
            ((TextBlock)total.Children[0]).HorizontalAlignment = HorizontalAlignment.Right;
            DockPanel.SetDock(total, Dock.Right);
            head.Children.Add(total);
            var chip = Ui.Chip(Free ? L.T("确认支付") : (launched ? L.T("等待付款结果") : L.T("等待付款")), "Link");
            head.Children.Add(Ui.Stack(chip, Ui.Text(order.Title, 15, "Text", FontWeights.SemiBold)));
            ((FrameworkElement)((StackPanel)head.Children[1]).Children[1]).Margin = new Thickness(0, 10, 0, 0);
            wrap.Children.Add(head);
            wrap.Children.Add(Ui.Divider(0, 14));
            // Tiles appear only when there is more than one method. A single method shows only in
            // the key-value row below.
            if (!Free && methods != null && methods.Length > 1)
            {
                var flow = new WrapPanel { Margin = new Thickness(0, 0, 0, 6) };
                foreach (var item in methods)
                {
                    flow.Children.Add(Ui.Tile(
                        Ui.Text(item.Name + (item.FeePercent > 0 ? L.T("（手续费 %s%%）", item.FeePercent) : ""), 13),
                        item.Id == method, (s, e) =>
                        {
                            // Storing the id and redrawing moves the highlight and updates the
                            // method row.
                            method = item.Id;
                            Render();
                        }));
                }
                wrap.Children.Add(Ui.Muted(L.T("支付方式"), 12, true));
                ((FrameworkElement)wrap.Children[wrap.Children.Count - 1]).Margin = new Thickness(0, 0, 0, 8);
                wrap.Children.Add(flow);
            }
            wrap.Children.Add(Ui.KeyValue(L.T("付款方式"),
                Free ? L.T("余额支付") : methods?.FirstOrDefault(item => item.Id == method)?.Name ?? L.T("在线支付"), "Text"));
            if (order.Period == "deposit")
            {
                // GetAmount wins when positive. Otherwise, for example, a total of 100 with a
                // bonus of 10 shows 110.
                wrap.Children.Add(Ui.KeyValue(L.T("到账金额"),
                    Format.Money(order.GetAmount > 0 ? order.GetAmount : order.Total + order.Bonus)
                        + (order.Bonus > 0 ? L.T("（含赠送 %s）", Format.Money(order.Bonus)) : "")));
            }
            wrap.Children.Add(Ui.KeyValue(L.T("订单编号"), order.TradeNo));
            wrap.Children.Add(Ui.KeyValue(L.T("创建时间"), Format.DateTime(order.CreatedAt)));
            if (order.Balance > 0 && !Free)
            {
                wrap.Children.Add(Ui.KeyValue(L.T("余额抵扣"), "− " + Format.Money(order.Balance), "Good"));
            }
            wrap.Children.Add(Ui.Divider(4, 12));
            wrap.Children.Add(Ui.Muted(Free
                    ? L.T("确认后将从账户余额扣除 %s，套餐立即开通，无需跳转支付页面。", Format.Money(order.Balance))
                    : polling
                        ? (order.Period == "deposit"
                            ? L.T("正在等待支付结果，付款后余额会自动到账。")
                            : L.T("正在等待支付结果，完成付款后会自动更新套餐与节点。"))
                    : (launched ? L.T("已在浏览器中打开支付页面，付款后回到这里即可。") : L.T("点击“去支付”将在浏览器中打开支付页面。")), 12, true));

            // 主按钮与“查询状态”并排：查不到结果时不必来回切换
            var pay = Ui.Primary(paying ? (Free ? L.T("正在支付…") : L.T("正在打开支付…"))
                : (Free ? L.T("确认余额支付") : (launched ? L.T("重新打开支付 ") : L.T("去支付 ")) + Format.Money(order.Total)), (s, e) => Pay());
            // A free order needs no method, so only the in-flight flag can disable it.
            pay.IsEnabled = !paying && (Free || method > 0);
            pay.Height = 42;
            // The second column, for the manual status check, appears only after the gateway has
            // been opened for a paid order.
            var actions = new UniformGrid { Columns = launched && !Free ? 2 : 1 };
            actions.Children.Add(pay);
            if (launched && !Free)
            {
                var check = Ui.Secondary(L.T("我已支付，查询状态"), async (s, e) => await PollAsync(true));
                check.Height = 42;
                check.Margin = new Thickness(10, 0, 0, 0);
                actions.Children.Add(check);
            }
            actions.Margin = new Thickness(0, 16, 0, 8);
            wrap.Children.Add(actions);

            var foot = new DockPanel();
            var cancel = Ui.Link(L.T("取消订单"), (s, e) => CancelOrder());
            DockPanel.SetDock(cancel, Dock.Right);
            foot.Children.Add(cancel);
            foot.Children.Add(Ui.Link(L.T("返回订单"), (s, e) => Shell.Replace(new OrdersView(Shell, false))));
            ((FrameworkElement)foot.Children[1]).HorizontalAlignment = HorizontalAlignment.Left;
            wrap.Children.Add(foot);

            var card = Ui.Card(wrap, 24, 22);
            card.MaxWidth = 560;
            Body.Children.Add(card);
        }

        private async void Pay()
        {
            if (paying)
            {
                return;
            }
            // Set before the first await and drawn at once, so a second click sees the flag and
            // the button shows its disabled "opening" state.
            paying = true;
            Render();
            try
            {
                var result = await Shell.Core.CheckoutAsync(tradeNo, method);
                // When checkout reports the order paid, no browser page is opened.
                if (result.Paid)
                {
                    Done();
                    return;
                }
                Shell.OpenUrl(result.Url);
                launched = polling = true;
                // Resetting tries gives every relaunch the full 180 ticks.
                tries = 0;
                poll.Start();
                Shell.ShowToast(L.T("完成付款后回到这里，将自动查询结果"));
            }
            catch (CoreException e) when (e.Kind == "auth")
            {
                Shell.ShowAuth();
            }
            catch (Exception e)
            {
                Shell.ShowToast(e.Message);
            }
            finally
            {
                // Runs on success and failure alike, so the button is re-enabled and the page
                // reflects launched.
                paying = false;
                if (order != null)
                {
                    Render();
                }
            }
        }

        private async Task PollAsync(bool manual = false)
        {
            // Manual checks are not counted and still work after the timer has given up.
            if (!manual && ++tries > 180)
            {
                poll.Stop();
                polling = false;
                Render();
                return;
            }
            try
            {
                var status = (await Shell.Core.OrderStatusAsync(tradeNo)).Status;
                // Status 1, 3 or 4 counts as paid. Status 2 is treated as closed and leaves for
                // the detail page. Any other status keeps waiting.
                if (status == 1 || status == 3 || status == 4)
                {
                    Done();
                }
                else if (status == 2)
                {
                    poll.Stop();
                    Shell.ShowToast(L.T("此订单已关闭"));
                    Shell.Replace(new OrderDetailView(Shell, tradeNo));
                }
                else if (manual)
                {
                    Shell.ShowToast(L.T("尚未收到付款结果，请稍后再查询"));
                }
            }
            catch (Exception e)
            {
                // Errors on timer ticks are silent, and the next tick simply tries again.
                if (manual)
                {
                    Shell.ShowToast(e.Message);
                }
            }
        }

        private void Done()
        {
            if (done) return;   // a timer poll and a manual check can both see the payment
            done = true;
            poll.Stop();
            // Drops the cached "orders" entry so the order list pushed below shows the new state.
            Shell.Discard("orders");
            Shell.ShowToast(order?.Period == "deposit" ? L.T("充值成功，余额已更新") : L.T("支付成功，正在同步套餐与节点"));
            // A deposit changes only the balance, so the account is reloaded. Other orders go
            // through AfterPlanChange.
            if (order?.Period == "deposit")
            {
                Shell.LoadAccount(true);
            }
            else
            {
                Shell.AfterPlanChange();
            }
            // The account page is selected first, so the pushed order list sits on top of it.
            Shell.Navigate("account");
            Shell.Push(new OrdersView(Shell, true));
        }

        private void CancelOrder()
        {
            Shell.ShowDialog(new ConfirmDialog(Shell, L.T("取消这笔订单？"),
                L.T("取消后将无法继续支付此订单，已抵扣的账户余额会自动退回。"), L.T("确认取消"), async () =>
                {
                    // The timer stops before the cancel request, so ticks do not query an order
                    // that is being closed.
                    poll.Stop();
                    await Shell.Core.CancelOrderAsync(tradeNo);
                    Shell.Forget("orders");
                    // The account is reloaded because, as the dialog says, any balance deducted
                    // for the order is returned.
                    Shell.LoadAccount(true);
                    Shell.Replace(new OrderDetailView(Shell, tradeNo));
                }), 420, false);
        }
    }
}

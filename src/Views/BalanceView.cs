/*
 * Shows the account balance card and, once it has loaded, an available-commission card, clearing
 * and rebuilding Body from the account, invite and error fields on every Render. Load first
 * renders any account the shell already holds, then either fetches one or asks the shell to reload
 * it. It also fetches invite data through the shell's five-minute cache, and that callback renders
 * again. Until an account is known, a loading placeholder or an error placeholder with a retry
 * action is shown.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Calralio.Core;
using Calralio.I18n;

namespace Calralio.Views;

/// <summary>套餐钱包：余额 + 佣金。</summary>
public class BalanceView : SubPage
{
    Account? account;
    InviteInfo? invite;
    string? error;

    public BalanceView(MainWindow shell)
        : base(shell, L.T("账户余额"), L.T("购买套餐时自动抵扣"))
    {
        Load();
    }

    async void Load()
    {
        account = Shell.Account;
        if (account != null) Render();
        try
        {
            // Fetches directly only when the shell has no account; otherwise it asks the shell to
            // reload.
            var fetched = account == null ? await Shell.Core.AccountAsync() : null;
            if (fetched != null) account = fetched;
            else Shell.LoadAccount(true);

            // 佣金数据按「invite」键缓存，5 分钟内复用
            try
            {
                await Shell.Fetch("invite", TimeSpan.FromMinutes(5), Shell.Core.CachedInviteAsync, Shell.Core.InviteAsync,
                    v => { invite = v; Render(); });
            }
            catch { }
            error = null;
        }
        catch (CoreException e) when (e.Kind == "auth") { Shell.ShowAuth(); return; }
        catch (Exception e) { if (account == null) error = e.Message; }
        Render();
    }

    public override void Refresh()
    {
        if (Shell.Account != null) account = Shell.Account;
        // When both fields are null, the loading placeholder is still on screen and nothing is
        // redrawn.
        if (account != null || error != null) Render();
    }

    void Render()
    {
        Body.Children.Clear();
        if (account == null)
        {
            Body.Children.Add(error == null
                ? Ui.Empty("IconWallet", L.T("正在加载…"), L.T("请稍候。"))
                : Ui.Empty("IconAlert", L.T("加载失败"), error, L.T("重试"), Load));
            return;
        }

        var deposit = Shell.Info?.Deposit ?? false;

        // With deposits on, the grid has two columns, the buy button becomes secondary and the
        // deposit button is the primary action.
        var actions = new UniformGrid { Columns = deposit ? 2 : 1, Margin = new Thickness(0, 16, 0, 0) };
        var buy = deposit ? Ui.Secondary(L.T("选购套餐"), (_, _) => Shell.Navigate("store")) : Ui.Primary(L.T("选购套餐"), (_, _) => Shell.Navigate("store"));
        actions.Children.Add(buy);
        if (deposit)
        {
            var dep = Ui.Primary(L.T("充值余额"), (_, _) => Shell.ShowDialog(new DepositDialog(Shell, account.Balance), 440));
            dep.Margin = new Thickness(10, 0, 0, 0);
            actions.Children.Add(dep);
        }

        Body.Children.Add(Ui.Card(Ui.Stack(
            Ui.Muted(L.T("可用余额"), 12, true),
            Ui.Text(Format.Money(account.Balance), 34, "Text", FontWeights.SemiBold, false),
            Ui.Muted(L.T("提交套餐订单时自动抵扣，剩余金额再在线支付。"), 12, true),
            actions), 22, 20));

        // The commission card appears only after the invite callback has set invite.
        if (invite != null)
        {
            var go = Ui.Link(L.T("转入余额"), (_, _) => Shell.Push(new InviteView(Shell)));
            var row = new DockPanel();
            DockPanel.SetDock(go, Dock.Right);
            go.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(go);
            row.Children.Add(Ui.Stack(
                Ui.Muted(L.T("可用佣金"), 12, true),
                Ui.Text(Format.Money(invite.Available), 22, "Text", FontWeights.SemiBold, false),
                Ui.Muted(L.T("转入余额后可抵扣订单"), 12, true)));
            var withdraw = Ui.Card(row, 22, 16);
            withdraw.Margin = new Thickness(0, 14, 0, 0);
            Body.Children.Add(withdraw);
        }
    }
}

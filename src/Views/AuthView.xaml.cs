/*
 * Runs a sign-in screen with three panels (login, register and forgot password), showing one at a
 * time and checking input before each call to the shell's core client. Registration options come
 * from a guest configuration fetched each time the register panel opens. If that configuration
 * lists email suffixes, the email box holds only the local part, and the domain comes from a
 * dropdown or from an allowed domain typed after "@". Login, register and reset requests go
 * through RunAsync, which shares one busy flag so only one of them runs at a time. A successful
 * login or registration saves the remembered email and hands control back to the shell.
 */
using System;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Calralio.Core;
using Calralio.I18n;

namespace Calralio.Views;

/// <summary>
/// 登录 / 注册 / 忘记密码。
/// </summary>
public partial class AuthView : UserControl
{
    static readonly Regex EmailPattern = new("^[^@\\s]+@[^@\\s]+\\.[^@\\s]+$");

    readonly MainWindow shell;
    /// <summary>
    /// Stays null until the register panel opens and the fetch succeeds; readers treat null as no
    /// verification, no forced invite and no suffix list.
    /// </summary>
    GuestConfig? guest;
    /// <summary>
    /// Shared by every RunAsync call on all three panels; SendCodeAsync does not use it.
    /// </summary>
    bool busy;

    public AuthView(MainWindow shell, string? notice = null)
    {
        InitializeComponent();
        this.shell = shell;
        Notice.Text = notice ?? "";
        NoticeBox.Visibility = string.IsNullOrEmpty(notice) ? Visibility.Collapsed : Visibility.Visible;

        AppName.Text = shell.Hello?.AppName ?? "Calralio";
        Slogan.Text = shell.Hello?.Slogan ?? "";
        if (Slogan.Text.Length == 0) Slogan.Visibility = Visibility.Collapsed;
        if (shell.Logo is { } logo)
            Logo.Background = new ImageBrush(logo) { Stretch = Stretch.UniformToFill };
        else
            Logo.SetResourceReference(Border.BackgroundProperty, "Accent");

        LoginEmail.Text = shell.Settings.RememberEmail ?? "";
        Remember.IsChecked = shell.Settings.RememberEmail != null || string.IsNullOrEmpty(LoginEmail.Text);

        SupportButton.Visibility = string.IsNullOrEmpty(shell.Info?.SupportUrl) ? Visibility.Collapsed : Visibility.Visible;
        PrivacyLink.Visibility = string.IsNullOrEmpty(shell.Info?.PrivacyUrl) ? Visibility.Collapsed : Visibility.Visible;
        // TermsUrl can fall back to the guest TosUrl, but guest is still null here, so
        // ToRegister_Click evaluates this again after loading it.
        TermsLink.Visibility = string.IsNullOrEmpty(TermsUrl) ? Visibility.Collapsed : Visibility.Visible;
        // The separator dot appears only when both legal links are visible.
        LegalDot.Visibility = PrivacyLink.Visibility == Visibility.Visible && TermsLink.Visibility == Visibility.Visible
            ? Visibility.Visible : Visibility.Collapsed;

        Loaded += (_, _) =>
        {
            // With no remembered email the cursor starts in the email box; otherwise it goes
            // straight to the password.
            if (LoginEmail.Text.Length == 0) LoginEmail.Focus();
            else LoginPassword.FocusInput();
        };

        AgreeText.Inlines.Add(new Run(L.T("我已阅读并同意") + " "));
        AgreeText.Inlines.Add(Link(L.T("用户条款"), Terms_Click));
        AgreeText.Inlines.Add(new Run(" " + L.T("和") + " "));
        AgreeText.Inlines.Add(Link(L.T("隐私政策"), Privacy_Click));

        // 邮箱前缀模式下，能识别出本站支持的后缀时，自动选中右侧下拉
        RegEmail.TextChanged += (_, _) =>
        {
            var typed = TypedDomain();
            if (!SuffixMode || typed.Length == 0 || !Allowed(typed)) return;
            if (RegSuffix.ItemsSource is string[] items
                && Array.Find(items, i => string.Equals(i.TrimStart('@'), typed, StringComparison.OrdinalIgnoreCase)) is { } match)
                RegSuffix.SelectedItem = match;
        };
    }

    /// <summary>
    /// The colour is bound with SetResourceReference, so it follows later changes to the "Link"
    /// resource.
    /// </summary>
    static Hyperlink Link(string text, RoutedEventHandler click)
    {
        var link = new Hyperlink(new Run(text));
        link.SetResourceReference(TextElement.ForegroundProperty, "Link");
        link.Click += click;
        return link;
    }

    /// <summary>完整邮箱地址：无后缀下拉时直接取输入框；有下拉时 前缀 + 后缀。</summary>
    string RegAddress()
    {
        var address = RegEmail.Text.Trim();
        if (!SuffixMode || RegSuffix.SelectedItem is not string suffix) return address;
        var domain = TypedDomain();
        return RegName() + "@" + (domain.Length > 0 && Allowed(domain) ? domain : suffix.TrimStart('@'));
    }

    bool SuffixMode => RegSuffix.Visibility == Visibility.Visible;

    string RegName()
    {
        var address = RegEmail.Text.Trim();
        var at = address.IndexOf('@');
        // Returns the text before the first "@", or the whole trimmed text when there is none.
        return at < 0 ? address : address[..at];
    }

    /// <summary>用户在邮箱输入框里已经输入的域名部分（@ 之后、已去空格和多余 @、转小写）。</summary>
    string TypedDomain()
    {
        var address = RegEmail.Text.Trim();
        var at = address.IndexOf('@');
        // Example: "bob@@Foo.COM" gives "@Foo.COM" after the first "@", then "Foo.COM" after
        // TrimStart, then "foo.com".
        return at < 0 ? "" : address[(at + 1)..].Trim().TrimStart('@').ToLowerInvariant();
    }

    /// <summary>域名出现在套餐开放的邮箱后缀白名单里。</summary>
    bool Allowed(string domain) =>
        guest?.EmailSuffixes is { } suffixes && Array.Exists(suffixes, s => string.Equals(s.Trim().TrimStart('@'), domain, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// 校验当前输入框里的邮箱，返回可直接展示给用户的问题描述；没问题返回 null。
    /// </summary>
    string? RegEmailProblem()
    {
        // The checks run in order and the first failure wins, so in suffix mode an empty prefix is
        // reported before a missing address.
        if (SuffixMode && RegName().Length == 0) return L.T("请输入邮箱前缀");
        if (SuffixMode && TypedDomain().Length > 0 && !Allowed(TypedDomain()))
            return L.T("不支持该邮箱后缀，请在右侧选择邮箱后缀，无需手动填写");
        if (RegEmail.Text.Trim().Length == 0) return L.T("请输入邮箱地址");
        // Checks the composed address, so a bare prefix passes once a suffix is selected.
        if (!EmailPattern.IsMatch(RegAddress())) return L.T("请输入正确的邮箱地址");
        return null;
    }

    /// <summary>表单级校验失败：面板内 + 浮动提示。</summary>
    void Warn(TextBlock block, string message)
    {
        SetError(block, message);
        shell.ShowToast(message);
    }

    bool HasLegal => !string.IsNullOrEmpty(TermsUrl) || !string.IsNullOrEmpty(shell.Info?.PrivacyUrl);
    /// <summary>
    /// The shell's terms URL is preferred; the guest TosUrl is used only when that one is empty.
    /// </summary>
    string? TermsUrl => string.IsNullOrEmpty(shell.Info?.TermsUrl) ? guest?.TosUrl : shell.Info.TermsUrl;

    // ---------- 切换 ----------

    void Show(StackPanel panel)
    {
        // Exactly one panel is visible afterwards; passing any other panel hides all three.
        foreach (var p in new[] { LoginPanel, RegisterPanel, ForgotPanel })
            p.Visibility = ReferenceEquals(p, panel) ? Visibility.Visible : Visibility.Collapsed;
    }

    static void SetError(TextBlock block, string? message)
    {
        block.Text = message ?? "";
        block.Visibility = string.IsNullOrEmpty(message) ? Visibility.Collapsed : Visibility.Visible;
    }

    async Task RunAsync(Button button, string busyText, TextBlock error, Func<Task> action)
    {
        // Returns silently while another request is running, with no message.
        if (busy) return;
        busy = true;
        // The original content is restored in finally, so the busy label is cleared even when the
        // action throws.
        var content = button.Content;
        button.IsEnabled = false;
        button.Content = busyText;
        SetError(error, null);
        try { await action(); }
        catch (Exception e)
        {
            // Only registration failures also raise a toast; login and reset failures are shown in
            // their panel only.
            if (ReferenceEquals(error, RegError)) Warn(error, e.Message);
            else SetError(error, e.Message);
        }
        finally
        {
            busy = false;
            button.IsEnabled = true;
            button.Content = content;
        }
    }

    // ---------- 登录 ----------

    void LoginPassword_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Return) Login_Click(sender, e);
    }

    async void Login_Click(object sender, RoutedEventArgs e)
    {
        var email = LoginEmail.Text.Trim();
        // These checks run before RunAsync, so they neither set busy nor raise a toast.
        if (!EmailPattern.IsMatch(email)) { SetError(LoginError, L.T("请输入正确的邮箱地址")); return; }
        if (LoginPassword.Password.Length == 0) { SetError(LoginError, L.T("请输入密码")); return; }
        await RunAsync(LoginButton, L.T("正在登录…"), LoginError, async () =>
        {
            await shell.Core.LoginAsync(email, LoginPassword.Password);
            // The email is stored or cleared only after the login call succeeds; settings are
            // saved under the shell's tenant id.
            shell.Settings.RememberEmail = Remember.IsChecked == true ? email : null;
            shell.Settings.Save(shell.TenantId);
            LoginPassword.Clear();
            await shell.SignedInAsync();
        });
    }

    // ---------- 注册 ----------

    async void ToRegister_Click(object sender, RoutedEventArgs e)
    {
        Show(RegisterPanel);
        RegEmail.Focus();
        // A failed fetch is swallowed and guest keeps its previous value; at first that is null,
        // which means plain address entry with no code box.
        try { guest = await shell.Core.GuestConfigAsync(); } catch { }
        var verify = guest?.EmailVerify ?? false;
        RegCodeBox.Visibility = verify ? Visibility.Visible : Visibility.Collapsed;

        var suffixes = guest?.EmailSuffixes;
        if (suffixes is { Length: > 0 })
        {
            var chosen = RegSuffix.SelectedItem as string;
            // Each suffix is normalised to a single leading "@".
            var items = Array.ConvertAll(suffixes, s => "@" + s.Trim().TrimStart('@'));
            RegSuffix.ItemsSource = items;
            // Keeps the earlier choice if it is still offered; otherwise the first suffix is
            // selected.
            RegSuffix.SelectedItem = Array.IndexOf(items, chosen) >= 0 ? chosen : items[0];
            RegSuffix.Visibility = Visibility.Visible;
            RegEmail.Tag = L.T("邮箱");
        }
        else
        {
            RegSuffix.Visibility = Visibility.Collapsed;
            RegEmail.Tag = L.T("邮箱地址");
        }
        RegInvite.Tag = (guest?.InviteForce ?? false) ? L.T("邀请码") : L.T("邀请码（选填）");
        TermsLink.Visibility = string.IsNullOrEmpty(TermsUrl) ? Visibility.Collapsed : Visibility.Visible;
        // The agreement checkbox appears only when a terms or privacy URL exists, matching the
        // HasLegal check in Register_Click.
        Agree.Visibility = HasLegal ? Visibility.Visible : Visibility.Collapsed;
    }

    async void RegSendCode_Click(object sender, RoutedEventArgs e)
    {
        if (RegEmailProblem() is { } problem) { Warn(RegError, problem); RegEmail.Focus(); return; }
        // Runs the same email checks as Register_Click, then sends the code to the composed
        // address.
        await SendCodeAsync(RegAddress(), RegSendCode, RegError);
    }

    async void Register_Click(object sender, RoutedEventArgs e)
    {
        if (RegEmailProblem() is { } problem) { Warn(RegError, problem); RegEmail.Focus(); return; }
        var email = RegAddress();
        if (RegPassword.Password.Length < 8) { Warn(RegError, L.T("密码至少 8 位")); return; }
        if (RegPassword.Password != RegPassword2.Password) { Warn(RegError, L.T("两次输入的密码不一致")); return; }
        // A code is required only when guest says verification is on; unrequired code and invite
        // are sent as empty strings.
        if ((guest?.EmailVerify ?? false) && RegCode.Text.Trim().Length == 0) { Warn(RegError, L.T("请输入邮箱验证码")); return; }
        if ((guest?.InviteForce ?? false) && RegInvite.Text.Trim().Length == 0) { Warn(RegError, L.T("请输入邀请码")); return; }
        if (HasLegal && Agree.IsChecked != true) { Warn(RegError, L.T("请先阅读并同意用户条款和隐私政策")); return; }

        await RunAsync(RegisterButton, L.T("正在创建…"), RegError, async () =>
        {
            await shell.Core.RegisterAsync(email, RegPassword.Password, RegCode.Text.Trim(), RegInvite.Text.Trim());
            shell.Settings.RememberEmail = email;
            shell.Settings.Save(shell.TenantId);
            await shell.SignedInAsync();
        });
    }

    // ---------- 找回密码 ----------

    void Forgot_Click(object sender, RoutedEventArgs e)
    {
        ForgotEmail.Text = LoginEmail.Text;
        Show(ForgotPanel);
        (ForgotEmail.Text.Length == 0 ? ForgotEmail : ForgotCode).Focus();
    }

    async void ForgotSendCode_Click(object sender, RoutedEventArgs e)
    {
        // The email format is checked inside SendCodeAsync.
        await SendCodeAsync(ForgotEmail.Text.Trim(), ForgotSendCode, ForgotError);
    }

    async void Forgot_Submit(object sender, RoutedEventArgs e)
    {
        var email = ForgotEmail.Text.Trim();
        if (!EmailPattern.IsMatch(email)) { SetError(ForgotError, L.T("请输入正确的邮箱地址")); return; }
        if (ForgotCode.Text.Trim().Length == 0) { SetError(ForgotError, L.T("请输入邮箱验证码")); return; }
        if (ForgotPassword.Password.Length < 8) { SetError(ForgotError, L.T("新密码至少 8 位")); return; }

        await RunAsync(ForgotButton, L.T("正在提交…"), ForgotError, async () =>
        {
            await shell.Core.ResetPasswordAsync(email, ForgotCode.Text.Trim(), ForgotPassword.Password);
            ForgotPassword.Clear();
            // On success the login panel returns with the email prefilled and focus on the
            // password.
            LoginEmail.Text = email;
            Show(LoginPanel);
            shell.ShowToast(L.T("密码已重置，请用新密码登录"));
            LoginPassword.Focus();
        });
    }

    // ---------- 验证码 ----------

    async Task SendCodeAsync(string email, Button button, TextBlock error)
    {
        if (!EmailPattern.IsMatch(email))
        {
            Warn(error, email.Length == 0 ? L.T("请输入邮箱地址") : L.T("请输入正确的邮箱地址"));
            return;
        }
        // Disables only this button, so the other panels stay usable during the countdown.
        button.IsEnabled = false;
        SetError(error, null);
        try
        {
            await shell.Core.SendEmailCodeAsync(email);
            shell.ShowToast(L.T("验证码已发送，请查收邮件"));
            // The label starts at 60 and each one-second tick lowers it; the tick that brings left
            // to 0 stops the timer and re-enables the button, so it stays locked about 60 seconds.
            var left = 60;
            var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            button.Content = L.T("%ds 后重发", left);
            timer.Tick += (_, _) =>
            {
                if (--left > 0) { button.Content = L.T("%ds 后重发", left); return; }
                timer.Stop();
                button.Content = L.T("发送验证码");
                button.IsEnabled = true;
            };
            timer.Start();
        }
        catch (Exception e)
        {
            Warn(error, e.Message);
            // After a failure the button is re-enabled at once, with no countdown.
            button.IsEnabled = true;
        }
    }

    void ToLogin_Click(object sender, RoutedEventArgs e) => Show(LoginPanel);

    void Support_Click(object sender, RoutedEventArgs e) => shell.OpenUrl(shell.Info?.SupportUrl);
    void Privacy_Click(object sender, RoutedEventArgs e) => shell.OpenUrl(shell.Info?.PrivacyUrl);
    void Terms_Click(object sender, RoutedEventArgs e) => shell.OpenUrl(TermsUrl);
}

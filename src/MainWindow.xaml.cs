/*
 * The main window: a sidebar with the four top-level pages, a content host holding a stack of
 * pages, a dialog overlay and a toast. It owns the state the views read (core client, settings,
 * account, nodes, status) and runs every job they hand back: sign-in, connecting with the TUN
 * elevation and the other-proxy check, node and mode choices, a small keyed cache for page data,
 * updates, the support chat panel and the proxy-environment banner. A 2-second poll keeps status,
 * rates and nodes current; account, pending order and notices are reloaded once a minute. Closing
 * hides to the tray or exits, as the user chose the first time.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Calralio.Core;
using Calralio.I18n;
using Calralio.Views;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace Calralio
{
    public partial class MainWindow : Window
    {
        // --- callbacks set by App ---
        public Action ExitApp { get; set; }
        public Action<string> SwitchLanguage { get; set; }
        public Action<byte[]> LogoLoaded { get; set; }
        public Action<bool> ConnectedChanged { get; set; }

        // --- state the views read ---
        public CoreClient Core { get; private set; }
        public GuiSettings Settings { get; }
        public string TenantId { get; }
        public Hello Hello { get; private set; }
        public Info Info { get; private set; }
        public ImageSource Logo { get; private set; }
        public Account Account { get; private set; }
        public string AccountError { get; private set; }
        public Order PendingOrder { get; private set; }
        public NodeList Nodes { get; private set; }
        public CoreStatus Status { get; private set; }
        public bool Connected { get; private set; }
        public bool Busy { get; private set; }
        public string SelectedNode { get; private set; } = "";
        public string Mode { get; private set; } = "rule";
        public double UpRate { get; private set; }
        public double DownRate { get; private set; }
        public int UnreadNotices => notices?.Count(n => !Settings.IsNoticeRead(n.ReadKey)) ?? 0;
        public bool CanResetTraffic => Account is { HasPlan: true } a && (a.ResetFree || a.ResetPrice != null);
        public string InjectorFound { get; private set; }
        public ProxyEnv.Findings ProxyEnvFound { get; private set; }
        public string ProxyEnvDone { get; set; }
        public bool ProxyEnvBusy { get; private set; }
        public int PageShows { get; private set; }
        /// <summary>Set on a window replaced after a language switch: its closing neither quits nor hides.</summary>
        public bool Retired { private get; set; }

        private readonly DispatcherTimer poll = new() { Interval = TimeSpan.FromSeconds(2) };
        private readonly DispatcherTimer toastTimer = new() { Interval = TimeSpan.FromSeconds(3) };
        private readonly Dictionary<string, FrameworkElement> pages = new();
        private readonly List<FrameworkElement> stack = new();
        private readonly Dictionary<string, (object Value, DateTime At, bool Fresh)> cache = new();
        private Notice[] notices;
        private string current;
        private bool dialogClosable = true;
        private bool exiting;
        private bool polling;
        private int ticks;
        /// <summary>Set by the first attach of the process: auto-connect and the silent update check run once.</summary>
        private static bool started;
        private Traffic lastTraffic;
        private DateTime lastTrafficAt;
        private LogWindow logs;
        private WebView2 supportWeb;
        /// <summary>The loader folder can be set once per process, before the first WebView2.</summary>
        private static bool loaderSet;
        /// <summary>Seconds the PC clock may be off before a failed support page is put down to it.</summary>
        private const long ClockSkewLimit = 300;

        public MainWindow()
        {
            InitializeComponent();
            try { TenantId = CoreProcess.ReadTenantId(); } catch { TenantId = "default"; }
            Settings = GuiSettings.Load(TenantId);
            // Html links and emoji rendering reach the window through Application.Current.
            Application.Current.MainWindow = this;
            poll.Tick += Poll_Tick;
            toastTimer.Tick += (_, _) => { toastTimer.Stop(); Toast.Visibility = Visibility.Collapsed; };
            Closed += (_, _) => poll.Stop();
            PreviewKeyDown += (_, e) =>
            {
                if (e.Key == Key.Escape && Overlay.Visibility == Visibility.Visible && dialogClosable) CloseDialog();
            };
            foreach (var (page, icon, name) in new[] { ("connect", "IconBolt", L.T("连接")), ("store", "IconWallet", L.T("商店")),
                                                       ("account", "IconUser", L.T("我的账户")), ("settings", "IconGrid", L.T("软件设置")) })
            {
                var glyph = Ui.Icon(icon, 16, "Text");
                glyph.Margin = new Thickness(0, 0, 10, 0);
                var b = new Button { Style = (Style)FindResource("RowButton"), Tag = page, Content = Ui.Row(glyph, Ui.Text(name, 14)),
                                     Padding = new Thickness(12, 10, 12, 10), Margin = new Thickness(0, 0, 0, 4) };
                b.Click += (_, _) => Navigate(page);
                Sidebar.Children.Add(b);
            }
        }

        // --- start and stop ---

        public async Task AttachAsync(CoreClient core, bool autostart)
        {
            Core = core;
            await LoadHelloAsync();
            if (!string.IsNullOrEmpty(Hello?.ClearedProxy))
                ShowToast(L.T("检测到失效的系统代理 %s（没有程序在使用），已自动关闭，避免无法上网", Hello.ClearedProxy));
            await LoadInfoAsync();
            SetStatus(await Core.StatusAsync());
            if (Hello?.LoggedIn != true) ShowAuthView(null);
            else
            {
                LoadAccount();
                SetNodes(await Core.NodesAsync());
                Navigate("connect");
                LoadExtras();
            }
            ScanMachine();
            poll.Start();
            // A language switch attaches a new window; the start-up actions ran with the first.
            if (started) return;
            started = true;
            if (Hello?.LoggedIn == true && !Connected && (autostart || Settings.AutoConnect)) await ToggleConnectAsync();
            _ = CheckUpdateAsync(false);
        }

        public void ShowFatal(string message)
        {
            poll.Stop();
            CloseDialog();
            var appName = Hello?.AppName ?? Title;
            var copy = Ui.Primary(L.T("复制错误信息"), (_, _) =>
            {
                try { Clipboard.SetText(message + "\r\n\r\n" + GuiLog.SupportText(appName)); ShowToast(L.T("已复制，可以粘贴给客服")); }
                catch (Exception e) { ShowToast(e.Message); }
            });
            var folder = Ui.Secondary(L.T("打开日志文件夹"), (_, _) => GuiLog.OpenFolder());
            folder.Margin = new Thickness(10, 0, 0, 0);
            var text = Ui.Muted(message ?? "", 13);
            text.Margin = new Thickness(0, 12, 0, 20);
            var panel = Ui.Stack(Ui.Text(L.T("核心未能启动"), 20, "Text", FontWeights.SemiBold), text, Ui.Row(copy, folder));
            var url = Settings.ReinstallUrl();
            if (url != null)
            {
                var link = Ui.Link(L.T("打开官网"), (_, _) => OpenUrl(url));
                link.HorizontalAlignment = HorizontalAlignment.Left;
                link.Margin = new Thickness(0, 14, 0, 0);
                panel.Children.Add(link);
            }
            panel.MaxWidth = 520;
            panel.VerticalAlignment = VerticalAlignment.Center;
            panel.HorizontalAlignment = HorizontalAlignment.Center;
            ShowFull(panel);
        }

        public async Task QuitCoreAsync()
        {
            exiting = true;
            poll.Stop();
            try { if (Core != null) await Core.QuitAsync(); }
            catch (Exception) { }
        }

        private async Task LoadHelloAsync()
        {
            Hello = await Core.HelloAsync();
            if (!string.IsNullOrEmpty(Hello?.AppName)) Title = Hello.AppName;
            // The tray reads the app name when it hears of the state.
            ConnectedChanged?.Invoke(Connected);
        }

        private async Task LoadInfoAsync()
        {
            try
            {
                Info = await Core.InfoAsync();
                if (Info != null)
                {
                    Settings.BrandColor = Info.BrandColor;
                    Settings.Website = Info.Website;
                    Settings.DownloadUrl = Info.DownloadUrl;
                    Settings.Save(TenantId);
                    ApplyTheme();
                    SupportCache.Remember(TenantId, Info);
                    Html.LinkBase = Info.Website;
                }
            }
            catch (Exception e) { GuiLog.Warn("读取服务商信息失败：" + e.Message); }
            try
            {
                var bytes = await Core.LogoAsync();
                if (bytes == null) return;
                var image = new BitmapImage();
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = new MemoryStream(bytes);
                image.EndInit();
                image.Freeze();
                Logo = image;
                LogoLoaded?.Invoke(bytes);
            }
            catch (Exception e) { GuiLog.Warn("读取 Logo 失败：" + e.Message); }
        }

        /// <summary>Injector and stale terminal proxies are looked for off the UI thread.</summary>
        private async void ScanMachine()
        {
            try
            {
                InjectorFound = await Task.Run(() => Injected.KnownRunning());
                var own = new HashSet<int>();
                if (Status != null) own.Add(Status.Port);
                var found = await Task.Run(() => ProxyEnv.ScanComputer(own));
                if (!found.Empty && found.Fingerprint() != Settings.ProxyEnvIgnored) ProxyEnvFound = found;
            }
            catch (Exception e) { GuiLog.Warn("检查本机环境失败：" + e.Message); }
            RefreshPage();
        }

        // --- pages ---

        public void Navigate(string page)
        {
            var again = pages.TryGetValue(page, out var view);
            if (!again)
            {
                pages[page] = view = page switch
                {
                    "store" => new StoreView(this),
                    "account" => new AccountView(this),
                    "settings" => new SettingsView(this),
                    _ => new ConnectView(this),
                };
            }
            current = page;
            stack.Clear();
            stack.Add(view);
            ShowFull(null);
            Show(again);
        }

        public void Push(FrameworkElement page)
        {
            stack.Add(page);
            Show(false);
        }

        public void Replace(FrameworkElement page)
        {
            if (stack.Count == 0) stack.Add(page); else stack[stack.Count - 1] = page;
            Show(false);
        }

        public void Back()
        {
            if (stack.Count < 2) return;
            stack.RemoveAt(stack.Count - 1);
            Show(true);
        }

        public void RefreshPage() => (Host.Content as IPage)?.Refresh();

        /// <summary>Puts the top of the stack in the host; a page not shown leaves the visual tree.</summary>
        private void Show(bool again)
        {
            var page = stack[stack.Count - 1];
            Host.Content = page;
            PageShows++;
            foreach (Button b in Sidebar.Children)
            {
                if ((string)b.Tag == current) b.SetResourceReference(BackgroundProperty, "AccentSoft");
                else b.ClearValue(BackgroundProperty);
            }
            if (again && page is SubPage sub) sub.Shown();
            (page as IPage)?.Refresh();
        }

        /// <summary>Covers the sidebar and pages with one element (sign-in, fatal error); null uncovers.</summary>
        private void ShowFull(UIElement element)
        {
            Full.Content = element;
            Full.Visibility = element == null ? Visibility.Collapsed : Visibility.Visible;
            MainPanel.Visibility = element == null ? Visibility.Visible : Visibility.Collapsed;
        }

        // --- overlays ---

        public void ShowDialog(UIElement content, double width = 420, bool closable = true)
        {
            DialogHost.Content = content;
            DialogBox.Width = width;
            dialogClosable = closable;
            Overlay.Visibility = Visibility.Visible;
        }

        public void CloseDialog()
        {
            DialogHost.Content = null;
            Overlay.Visibility = Visibility.Collapsed;
        }

        private void Backdrop_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (dialogClosable) CloseDialog();
        }

        public void ShowToast(string message)
        {
            ToastText.Text = message;
            Toast.Visibility = Visibility.Visible;
            toastTimer.Stop();
            toastTimer.Start();
        }

        // --- cache ---

        public async Task Fetch<T>(string key, TimeSpan maxAge, Func<Task<T>> cached, Func<Task<T>> fresh, Action<T> apply, bool force = false)
        {
            if (cache.TryGetValue(key, out var known) && known.Value is T value)
            {
                apply(value);
                if (known.Fresh && DateTime.UtcNow - known.At < maxAge && !force) return;
            }
            else if (cached != null)
            {
                try
                {
                    var stale = await cached();
                    if (stale != null) { Remember(key, stale, false); apply(stale); }
                }
                catch (Exception) { }
            }
            var got = await fresh();
            Remember(key, got, true);
            apply(got);
        }

        public T Memo<T>(string key) => cache.TryGetValue(key, out var known) && known.Value is T value ? value : default;

        public void Remember<T>(string key, T value, bool fresh) => cache[key] = (value, DateTime.UtcNow, fresh);

        public void Forget(string key)
        {
            if (cache.TryGetValue(key, out var known)) cache[key] = (known.Value, known.At, false);
        }

        public void Discard(string key) => cache.Remove(key);

        // --- account and sign-in ---

        /// <summary>The sign-in page; a session that ended on its own (expired) says so.</summary>
        public void ShowAuth(bool expired = true)
        {
            if (Full.Content is AuthView) return;
            ShowAuthView(expired ? L.T("登录已失效，请重新登录。可能在其他设备上修改了密码。") : null);
        }

        private void ShowAuthView(string notice)
        {
            CloseDialog();
            stack.Clear();
            pages.Clear();
            Host.Content = null;
            cache.Clear();
            Account = null;
            AccountError = null;
            PendingOrder = null;
            notices = null;
            ShowFull(new AuthView(this, notice));
        }

        public async Task SignedInAsync()
        {
            cache.Clear();
            await LoadHelloAsync();
            LoadAccount();
            SetNodes(await Core.NodesAsync());
            Navigate("connect");
            LoadExtras();
        }

        public async void LoadAccount(bool force = false)
        {
            try
            {
                if (!force && Account == null)
                {
                    try { Account = await Core.CachedAccountAsync() ?? Account; RefreshPage(); }
                    catch (Exception e) when (e is not CoreException { Kind: "auth" }) { }
                }
                Account = await Core.AccountAsync() ?? Account;
                AccountError = null;
            }
            catch (CoreException e) when (e.Kind == "auth") { ShowAuth(); return; }
            catch (Exception e) { AccountError = e.Message; }
            RefreshPage();
        }

        /// <summary>The first pending order and the notices, through the cache the pages share.</summary>
        private async void LoadExtras()
        {
            try
            {
                await Fetch("orders", TimeSpan.FromMinutes(5), Core.CachedOrdersAsync, Core.OrdersAsync,
                    v => PendingOrder = v?.FirstOrDefault(o => o.Pending));
            }
            catch (CoreException e) when (e.Kind == "auth") { ShowAuth(); return; }
            catch (Exception) { }
            try { await Fetch("notices", TimeSpan.FromMinutes(5), Core.CachedNoticesAsync, Core.NoticesAsync, v => notices = v); }
            catch (CoreException e) when (e.Kind == "auth") { ShowAuth(); return; }
            catch (Exception) { }
            RefreshPage();
        }

        public void AfterPlanChange()
        {
            LoadAccount(true);
            Forget("orders");
            Forget("traffic");
            _ = UpdateNodesAsync();
        }

        public async void Renew()
        {
            StorePlan[] plans = null;
            try
            {
                await Fetch("plans", TimeSpan.FromMinutes(10), Core.CachedPlansAsync,
                    async () => await Core.PlansAsync() ?? new StorePlan[0], v => plans = v);
            }
            catch (CoreException e) when (e.Kind == "auth") { ShowAuth(); return; }
            catch (Exception) { }
            var plan = plans?.FirstOrDefault(p => p.Current && p.Renew);
            if (plan != null) Push(new CheckoutView(this, plan));
            else Navigate("store");
        }

        public void ResetTraffic()
        {
            var a = Account;
            if (!CanResetTraffic) { ShowToast(L.T("当前套餐不支持重置流量")); return; }
            var body = a.ResetFree
                ? L.T("剩余有效期超过一个重置周期，本次可免费提前重置：已用流量清零，有效期扣除 %d 个月。", a.ResetCycle)
                : L.T("重置费用 %s，支付后本周期已用流量清零。", Format.Money(a.ResetPrice ?? 0));
            ShowDialog(new ConfirmDialog(this, L.T("重置本周期流量"), body, a.ResetFree ? L.T("免费重置") : L.T("重置流量"), async () =>
            {
                try
                {
                    var order = await Core.PlaceOrderAsync(a.PlanId, "reset_price", null);
                    Forget("orders");
                    if (order.ResetDirect)
                    {
                        ShowToast(L.T("流量已重置，正在同步节点"));
                        AfterPlanChange();
                    }
                    else Push(new CashierView(this, order.TradeNo, -1, false));
                }
                catch (CoreException e) when (e.Kind == "auth") { ShowAuth(); }
            }));
        }

        // --- connection ---

        public async Task ToggleConnectAsync()
        {
            if (Busy) return;
            if (Connected) { await Run(async () => SetStatus(await Core.DisconnectAsync())); return; }
            var tun = Hello?.TunName;
            var (proxy, adapters) = await Task.Run(() => (Conflicts.OtherSystemProxy(), Conflicts.OtherVpnAdapters(tun)));
            var found = new List<string>();
            if (!string.IsNullOrEmpty(proxy))
            {
                found.Add(L.T("其他程序正在使用系统代理（%s）。连接后由本软件接管，断开后自动还给它。", proxy));
                found.Add(L.T("如果其他软件开着「系统代理」自动设置，可能会把设置改回去，请在那边关闭。"));
            }
            if (adapters != null && adapters.Length > 0)
                found.Add(L.T("检测到其他虚拟网卡：%s。它可能接管全部流量，导致无法连接或速度异常，建议先在对应软件中关闭。", string.Join("、", adapters)));
            if (found.Count == 0) { await Run(ConnectCoreAsync); return; }
            ShowDialog(new ConfirmDialog(this, L.T("检测到其他代理软件"), string.Join("\n\n", found), L.T("仍然连接"),
                () => { _ = Run(ConnectCoreAsync); return Task.CompletedTask; }));
        }

        public async Task ApplyChoiceAsync(string node, string mode)
        {
            var nodeChanged = node != SelectedNode;
            var modeChanged = mode != Mode;
            SelectedNode = node;
            Mode = mode;
            RefreshPage();
            try
            {
                SetNodes(await Core.SetPrefsAsync(node, mode));
                if (Connected && (modeChanged || (nodeChanged && !await Core.SelectNodeAsync(node)))) await Run(ConnectCoreAsync);
            }
            catch (CoreException e) when (e.Kind == "auth") { ShowAuth(); }
            catch (Exception e) { ShowToast(e.Message); }
            RefreshPage();
        }

        public async Task<bool> UpdateNodesAsync()
        {
            var updated = false;
            try { SetNodes(await Core.UpdateNodesAsync()); updated = true; }
            catch (CoreException e) when (e.Kind == "auth") { ShowAuth(); }
            catch (Exception e) { ShowToast(e.Message); }
            RefreshPage();
            return updated;
        }

        public async Task TestLatencyAsync()
        {
            try
            {
                await Core.TestLatencyAsync();
                SetNodes(await Core.NodesAsync());
            }
            catch (Exception e) { ShowToast(e.Message); }
            RefreshPage();
        }

        public async Task ReconnectIfConnectedAsync()
        {
            if (Connected && !Busy) await Run(ConnectCoreAsync);
        }

        /// <summary>Connects with the current choice; TUN needs an elevated core, restarted first.</summary>
        private async Task ConnectCoreAsync()
        {
            // A revived core runs without admin rights: ask the core, not what it said before.
            if (Settings.Tun) await LoadHelloAsync();
            if (Settings.Tun && Hello?.Elevated != true)
            {
                ShowToast(L.T("正在请求管理员权限…"));
                try { Core = await CoreProcess.RestartAsync(Core, true); }
                catch (CoreException e) when (e.Kind == "cancelled")
                {
                    Settings.Tun = false;
                    Settings.Save(TenantId);
                    // The old core quit before the prompt; start one with normal rights again.
                    Core = await CoreProcess.EnsureRunningAsync();
                    await LoadHelloAsync();
                    throw;
                }
                await LoadHelloAsync();
            }
            SetStatus(await Core.ConnectAsync(SelectedNode, Mode, Settings.Tun));
        }

        /// <summary>Busy while the job runs; a failure goes to a toast.</summary>
        private async Task Run(Func<Task> job)
        {
            Busy = true;
            RefreshPage();
            try { await job(); }
            catch (CoreException e) when (e.Kind == "auth") { ShowAuth(); }
            catch (Exception e) when (CoreProcess.KeepsDying || CoreProcess.CoreFileMissing) { ShowFatal(e.Message); }
            catch (Exception e) { ShowToast(e.Message); }
            finally
            {
                Busy = false;
                RefreshPage();
            }
        }

        private void SetNodes(NodeList list)
        {
            if (list == null) return;
            Nodes = list;
            SelectedNode = list.Selected ?? "";
            Mode = list.Mode ?? "rule";
        }

        private void SetStatus(CoreStatus status)
        {
            if (status == null) return;
            Status = status;
            Format.ClockSkew = status.ClockSkew;
            var on = status.State == "connected";
            if (on == Connected) return;
            Connected = on;
            ConnectedChanged?.Invoke(on);
        }

        private async void Poll_Tick(object sender, EventArgs e)
        {
            if (polling || Core == null) return;
            polling = true;
            try
            {
                SetStatus(await Core.StatusAsync());
                if (Status?.LoggedIn == false) { ShowAuth(); return; }
                var traffic = await Core.TrafficAsync();
                var now = DateTime.UtcNow;
                if (traffic != null && lastTraffic != null)
                {
                    var seconds = Math.Max(0.5, (now - lastTrafficAt).TotalSeconds);
                    UpRate = Math.Max(0, traffic.Up - lastTraffic.Up) / seconds;
                    DownRate = Math.Max(0, traffic.Down - lastTraffic.Down) / seconds;
                }
                lastTraffic = traffic;
                lastTrafficAt = now;
                SetNodes(await Core.NodesAsync());
                if (++ticks % 30 == 0)
                {
                    LoadAccount();
                    LoadExtras();
                }
                RefreshPage();
            }
            catch (Exception ex) when (CoreProcess.KeepsDying || CoreProcess.CoreFileMissing) { ShowFatal(ex.Message); }
            catch (Exception) { }
            finally { polling = false; }
        }

        // --- proxy environment banner ---

        public void IgnoreProxyEnv()
        {
            Settings.ProxyEnvIgnored = ProxyEnvFound?.Fingerprint();
            Settings.Save(TenantId);
            ProxyEnvFound = null;
            RefreshPage();
        }

        public async void ClearProxyEnv()
        {
            var found = ProxyEnvFound;
            if (found == null || ProxyEnvBusy) return;
            ProxyEnvBusy = true;
            RefreshPage();
            var app = Hello?.AppName ?? Title;
            var backups = Path.Combine(DataDir, "backup");
            try
            {
                var r = await Task.Run(() => ProxyEnv.Clear(found, app, DateTime.Now, backups));
                var done = L.T("已停用 %d 处失效的代理设置。", r.Lines);
                if (r.Backups.Count > 0) done += L.T("修改前的内容已备份：%s", string.Join("、", r.Backups));
                if (r.Failed.Count > 0) done += "\n" + L.T("没有改成：%s", string.Join("；", r.Failed));
                ProxyEnvDone = done;
                ProxyEnvFound = null;
            }
            catch (Exception e) { ProxyEnvDone = e.Message; }
            finally
            {
                ProxyEnvBusy = false;
                RefreshPage();
            }
        }

        // --- updates, logs, links, theme ---

        public async Task CheckUpdateAsync(bool userInitiated)
        {
            try
            {
                var info = await Core.UpdateAsync(userInitiated);
                if (info?.Available == true) ShowDialog(new UpdateDialog(this, info), closable: !info.Force);
                else if (userInitiated) ShowToast(L.T("已是最新版本"));
            }
            catch (Exception e)
            {
                if (userInitiated) ShowToast(e.Message);
                else GuiLog.Warn("检查更新失败：" + e.Message);
            }
        }

        public void OpenLogs()
        {
            if (logs != null) { logs.Activate(); return; }
            logs = new LogWindow(() => Core, () => Connected, ReconnectIfConnectedAsync) { Owner = this };
            logs.Closed += (_, _) => logs = null;
            logs.Show();
        }

        public void OpenUrl(string url)
        {
            if (string.IsNullOrEmpty(url)) return;
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch (Exception e) { ShowToast(e.Message); }
        }

        public async void OpenSupport()
        {
            SupportCache entry = null;
            try
            {
                var o = await Core.SupportOpenAsync();
                if (!string.IsNullOrEmpty(o?.Url)) entry = new SupportCache { Url = o.Url, Key = o.Key, Hosts = o.Hosts, Pins = o.Pins };
            }
            catch (Exception e) { GuiLog.Warn("读取客服入口失败：" + e.Message); }
            entry ??= SupportCache.Load(TenantId);
            if (entry == null) ShowToast(L.T("当前服务商尚未启用在线客服。需要跟进的问题，可以提交工单。"));
            else if (Chatwoot.IsWidget(entry.Url)) await OpenChatAsync(entry);
            else OpenUrl(entry.Url);
        }

        /// <summary>
        /// The Chatwoot widget in the support panel: only the entry's hosts load inside, a bad certificate
        /// passes only with a pinned key, and the widget's token is kept so the conversation goes on.
        /// </summary>
        private async Task OpenChatAsync(SupportCache entry)
        {
            CloseSupport();
            var profileDir = Path.Combine(DataDir, "support");
            var key = string.IsNullOrEmpty(entry.Key) ? entry.Url : entry.Key;
            var hosts = new HashSet<string>(entry.Hosts ?? new string[0], StringComparer.OrdinalIgnoreCase);
            if (Uri.TryCreate(entry.Url, UriKind.Absolute, out var start)) hosts.Add(start.Host);
            bool Inside(string uri) => Uri.TryCreate(uri, UriKind.Absolute, out var u) && hosts.Contains(u.Host);
            var web = supportWeb = new WebView2();
            SupportHost.Content = web;
            SupportTitle.Text = L.T("在线客服");
            SupportClose.ToolTip = L.T("关闭");
            SupportText.Text = L.T("正在连接客服…");
            SupportText.Visibility = Visibility.Visible;
            SupportPanel.Visibility = Visibility.Visible;
            try
            {
                var loader = loaderSet ? null : EmbeddedLibs.LoaderFolder(DataDir);
                if (loader != null) CoreWebView2Environment.SetLoaderDllFolderPath(loader);
                loaderSet = true;
                await web.EnsureCoreWebView2Async(await CoreWebView2Environment.CreateAsync(null, profileDir));
                if (web != supportWeb) return;
                var cw = web.CoreWebView2;
                cw.NavigationStarting += (_, e) =>
                {
                    if (Inside(e.Uri)) return;
                    e.Cancel = true;
                    OpenUrl(e.Uri);
                };
                cw.NewWindowRequested += (_, e) =>
                {
                    e.Handled = true;
                    if (Inside(e.Uri)) cw.Navigate(e.Uri); else OpenUrl(e.Uri);
                };
                cw.ServerCertificateErrorDetected += (_, e) =>
                {
                    bool pinned;
                    try { pinned = SpkiPin.Matches(e.ServerCertificate.ToX509Certificate2().RawData, entry.Pins); }
                    catch (Exception) { pinned = false; }
                    e.Action = pinned ? CoreWebView2ServerCertificateErrorAction.AlwaysAllow : CoreWebView2ServerCertificateErrorAction.Cancel;
                };
                cw.NavigationCompleted += (_, e) =>
                {
                    // A navigation held back above ends as cancelled; the widget stays.
                    if (!e.IsSuccess && e.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled) return;
                    web.Visibility = e.IsSuccess ? Visibility.Visible : Visibility.Collapsed;
                    SupportText.Visibility = e.IsSuccess ? Visibility.Collapsed : Visibility.Visible;
                    if (!e.IsSuccess)
                        SupportText.Text = Math.Abs(Status?.ClockSkew ?? 0) > ClockSkewLimit
                            ? L.T("系统时间不对，客服页面打不开。请在 Windows 设置 → 时间和语言 → 日期和时间里打开「自动设置时间」，然后重新打开")
                            : L.T("客服页面加载失败，请检查网络后重新打开");
                };
                cw.WebMessageReceived += (_, e) =>
                {
                    string data;
                    try { data = e.TryGetWebMessageAsString(); }
                    catch (ArgumentException) { return; }
                    var token = Chatwoot.LoadedToken(data);
                    if (token != null)
                    {
                        Chatwoot.SaveToken(profileDir, key, token);
                        var script = Chatwoot.SetUserScript(Account);
                        if (script != null) _ = cw.ExecuteScriptAsync(script);
                    }
                    // Disposed after the handler returns, not inside the control's own event.
                    if (Chatwoot.IsCloseRequest(data)) Dispatcher.BeginInvoke(new Action(CloseSupport));
                };
                await cw.AddScriptToExecuteOnDocumentCreatedAsync(Chatwoot.BridgeScript);
                cw.Navigate(Chatwoot.WithConversation(entry.Url, Chatwoot.SavedToken(profileDir, key)));
            }
            catch (Exception e)
            {
                // Without the WebView2 runtime the browser still has the chat.
                GuiLog.Warn("打开客服面板失败：" + e.Message);
                if (web != supportWeb) return;
                CloseSupport();
                OpenUrl(entry.Url);
            }
        }

        private void CloseSupport()
        {
            SupportPanel.Visibility = Visibility.Collapsed;
            SupportHost.Content = null;
            supportWeb?.Dispose();
            supportWeb = null;
        }

        private void SupportClose_Click(object sender, RoutedEventArgs e) => CloseSupport();

        private void SupportBackdrop_MouseDown(object sender, MouseButtonEventArgs e) => CloseSupport();

        /// <summary>This tenant's folder under the local application data, as GuiSettings and GuiLog use.</summary>
        private string DataDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Calralio", TenantId);

        public void ApplyTheme() => ThemeManager.Apply(Settings.Theme, Settings.BrandColor);

        // --- closing ---

        protected override void OnClosing(CancelEventArgs e)
        {
            base.OnClosing(e);
            if (Retired || exiting) return;
            e.Cancel = true;
            if (Settings.CloseAsked) { CloseAs(Settings.CloseToTray); return; }
            var tray = DialogParts.Primary(L.T("收起到托盘"));
            var quit = DialogParts.Secondary(L.T("退出程序"));
            tray.Click += (_, _) => Choose(true);
            quit.Click += (_, _) => Choose(false);
            ShowDialog(Ui.Stack(DialogParts.Title(L.T("关闭窗口")),
                DialogParts.Body(L.T("收起到系统托盘可以保持连接；退出程序会断开连接。以后可在「软件设置 → 关闭窗口时」修改。")),
                DialogParts.Buttons(quit, tray)));

            void Choose(bool toTray)
            {
                Settings.CloseAsked = true;
                Settings.CloseToTray = toTray;
                Settings.Save(TenantId);
                CloseDialog();
                CloseAs(toTray);
            }
        }

        private void CloseAs(bool toTray)
        {
            if (toTray) Hide();
            else ExitApp?.Invoke();
        }
    }
}

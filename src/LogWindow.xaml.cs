/*
 * Shows the core's log list, which carries both core and app lines, as text refreshed every two
 * seconds, with copy, clear, folder and verbose controls. The delegates are invoked on each use,
 * so the window always reaches whichever core client and connection state are current. Each
 * refresh rebuilds the text, skips the update when nothing changed, and follows the bottom only if
 * the user was already there.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Calralio.Core;
using Calralio.I18n;

namespace Calralio;

/// <summary>
/// Log lines from the core and from the app, shown in one list.
/// </summary>
public partial class LogWindow : Window
{
    private readonly Func<CoreClient> core;
    private readonly Func<bool> connected;
    private readonly Func<Task> reconnect;
    private readonly DispatcherTimer poll = new() { Interval = TimeSpan.FromSeconds(2) };
    /// Last render, so a poll that changed nothing does not disturb a selection or a scroll.
    private string shown = "";

    public LogWindow(Func<CoreClient> core, Func<bool> connected, Func<Task> reconnect)
    {
        InitializeComponent();
        this.core = core;
        this.connected = connected;
        this.reconnect = reconnect;
        // Polling starts only after the first load finishes and stops when the window closes.
        poll.Tick += async (_, _) => await LoadAsync();
        Loaded += async (_, _) => { await LoadAsync(); poll.Start(); };
        Closed += (_, _) => poll.Stop();
    }

    private async Task LoadAsync()
    {
        try
        {
            var list = await core().LogsAsync();
            // Overwritten with the core's state on every refresh, so the box shows what the core
            // reports rather than the last click.
            VerboseBox.IsChecked = list.Verbose;
            var lines = list.Lines ?? Array.Empty<LogLine>();
            var sb = new StringBuilder();
            foreach (var l in lines)
            {
                var time = DateTimeOffset.FromUnixTimeMilliseconds(l.At).LocalDateTime.ToString("HH:mm:ss");
                // Levels 0 to 2 show as errors, 3 as a warning, anything higher as information;
                // any Source other than "app" is labelled as core.
                var level = l.Level <= 2 ? L.T("错误") : l.Level == 3 ? L.T("警告") : L.T("信息");
                sb.Append(time).Append(" [").Append(l.Source == "app" ? L.T("应用") : L.T("内核"))
                  .Append('·').Append(level).Append("] ").AppendLine(l.Text);
            }
            var text = lines.Length == 0 ? L.T("暂无异常。") : sb.ToString();
            if (text == shown) { return; }
            // Allows 2 pixels of slack: with offset 300, viewport 200 and extent 501 the view
            // counts as at the end and keeps following new lines.
            var atEnd = LogBox.VerticalOffset + LogBox.ViewportHeight >= LogBox.ExtentHeight - 2;
            LogBox.Text = shown = text;
            if (atEnd) { LogBox.ScrollToEnd(); }
        }
        catch (Exception) { }
    }

    private async void Copy_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The whole export, not what is on screen: a bug report includes what scrolled away.
            Clipboard.SetText(await core().ExportLogsAsync());
            CopiedText.Text = L.T("已复制，可以粘贴给客服");
        }
        catch (Exception ex) { CopiedText.Text = ex.Message; }
    }

    private void OpenFolder_Click(object sender, RoutedEventArgs e) => GuiLog.OpenFolder();

    private async void Clear_Click(object sender, RoutedEventArgs e)
    {
        // A failed core clear still clears the app's own log and reloads.
        try { await core().ClearLogsAsync(); } catch (Exception) { }
        GuiLog.Clear();
        CopiedText.Text = "";
        await LoadAsync();
    }

    private async void Verbose_Click(object sender, RoutedEventArgs e)
    {
        var on = VerboseBox.IsChecked == true;
        try
        {
            await core().SetVerboseAsync(on);
            // A reconnect happens only when already connected; the reload afterwards resets the
            // box to the core's reported state, even after an error.
            if (connected()) { await reconnect(); }
        }
        catch (Exception ex) { CopiedText.Text = ex.Message; }
        await LoadAsync();
    }
}

using System;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Calralio.Core;
using Calralio.I18n;

namespace Calralio {
    // Shows the recent log lines of the core and the app; "copy" puts the exported logs on the clipboard.
    public partial class LogWindow : Window {
        private readonly DispatcherTimer poll = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        private readonly Func<CoreClient> core;
        private readonly Func<bool> connected;
        private readonly Func<Task> reconnect;
        private string shown = "";

        public LogWindow(Func<CoreClient> core, Func<bool> connected, Func<Task> reconnect) {
            InitializeComponent();
            this.core = core;
            this.connected = connected;
            this.reconnect = reconnect;
            poll.Tick += async (s, e) => await LoadAsync();
            Loaded += async (s, e) => { await LoadAsync(); poll.Start(); };
            Closed += (s, e) => poll.Stop();
        }

        private async Task LoadAsync() {
            try {
                LogList list = await core().LogsAsync();
                VerboseBox.IsChecked = list.Verbose;
                LogLine[] lines = list.Lines ?? Array.Empty<LogLine>();
                var sb = new StringBuilder();
                foreach (LogLine line in lines) {
                    string at = DateTimeOffset.FromUnixTimeMilliseconds(line.At).LocalDateTime.ToString("HH:mm:ss");
                    string level = line.Level <= 2 ? L.T("错误") : line.Level == 3 ? L.T("警告") : L.T("信息");
                    sb.Append(at).Append(" [").Append(line.Source == "app" ? L.T("应用") : L.T("内核"))
                      .Append('·').Append(level).Append("] ").AppendLine(line.Text);
                }
                string text = lines.Length == 0 ? L.T("暂无异常。") : sb.ToString();
                if (text == shown) {
                    return;
                }
                bool pinned = LogBox.VerticalOffset + LogBox.ViewportHeight >= LogBox.ExtentHeight - 2;
                LogBox.Text = shown = text;
                if (pinned) {
                    LogBox.ScrollToEnd(); // follow new lines only while already at the bottom
                }
            } catch (Exception) {
                // The window stays up across core trouble — the error is the point of being here.
            }
        }

        private async void Copy_Click(object sender, RoutedEventArgs e) {
            try {
                Clipboard.SetText(await core().ExportLogsAsync());
                CopiedText.Text = L.T("已复制，可以粘贴给客服");
            } catch (Exception ex) {
                CopiedText.Text = ex.Message;
            }
        }

        private void OpenFolder_Click(object sender, RoutedEventArgs e) => GuiLog.OpenFolder();

        private async void Clear_Click(object sender, RoutedEventArgs e) {
            try {
                await core().ClearLogsAsync();
            } catch (Exception) {
            }
            GuiLog.Clear(); // the GUI's own log too
            CopiedText.Text = "";
            await LoadAsync();
        }

        private async void Verbose_Click(object sender, RoutedEventArgs e) {
            bool on = VerboseBox.IsChecked == true;
            try {
                await core().SetVerboseAsync(on);
                if (connected()) { // reconnect so the new setting takes effect
                    await reconnect();
                }
            } catch (Exception ex) {
                CopiedText.Text = ex.Message;
            }
            await LoadAsync();
        }
    }
}

/*
 * Shows an update offer; on confirmation it asks the core to start downloading, polls the progress
 * every half second, verifies the finished file and launches it elevated. All failures go to one
 * catch, which shows the message, relabels the main button as retry and sets a flag that is passed
 * to the next download start. Forced updates show no later button.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Calralio.Core;
using Calralio.I18n;

namespace Calralio.Views
{
    /// <summary>更新弹窗：由用户点击开始下载，校验安装包后启动安装。</summary>
    public class UpdateDialog : StackPanel
    {
        private readonly MainWindow shell;
        private readonly UpdateInfo info;
        private readonly TextBlock status;
        private readonly Button ok, later;
        /// <summary>
        /// False for the first attempt; any failure sets it true, and nothing here resets it.
        /// </summary>
        private bool retry;

        public UpdateDialog(MainWindow shell, UpdateInfo info)
        {
            this.shell = shell;
            this.info = info;
            var verNew = info.VersionName ?? "";
            var verCur = info.CurrentName ?? "";
            // For example, two names of 2.1 with codes 57 and 56 become 2.1 (57) and 2.1 (56).
            if (verNew == verCur && info.VersionCode > 0)   // 名字相同时带上构建号，避免看上去一样
            {
                verNew += " (" + info.VersionCode + ")";
                verCur += " (" + info.CurrentCode + ")";
            }
            Children.Add(DialogParts.Title(L.T("发现新版本 %s", verNew)));
            var msg = L.T("当前版本 %s", verCur);
            // A trimmed release note, when present, goes before the current-version line with a
            // blank line between them.
            if (!string.IsNullOrWhiteSpace(info.Note)) msg = info.Note.Trim() + "\n\n" + msg;
            if (info.Force) msg += "\n" + L.T("这个版本需要更新后才能继续使用。");
            Children.Add(DialogParts.Body(msg));
            status = DialogParts.Body("");
            status.Visibility = Visibility.Collapsed;
            Children.Add(status);
            ok = DialogParts.Primary(L.T("立即更新"));
            ok.Click += async (_, _) => await RunAsync();
            later = DialogParts.Secondary(L.T("稍后"));
            later.Click += (_, _) => shell.CloseDialog();
            // A forced update offers only the update button; later is still created so RunAsync
            // can disable it.
            Children.Add(info.Force ? DialogParts.Buttons(ok) : DialogParts.Buttons(later, ok));
        }

        private void Show(string text, bool error = false)
        {
            status.Text = text;
            status.Visibility = Visibility.Visible;
            status.SetResourceReference(TextBlock.ForegroundProperty, error ? "Danger" : "Muted");
        }

        private async Task RunAsync()
        {
            // Both buttons stay disabled for the whole run and are re-enabled only in the catch,
            // so a successful launch leaves them off.
            ok.IsEnabled = later.IsEnabled = false;
            try
            {
                var info = await shell.Core.StartUpdateDownloadAsync(retry);
                while (info.State == "downloading")
                {
                    // With a known total, 52428800 of 104857600 bytes shows 50 percent; without
                    // one, 3145728 bytes shows 3.0 MB, at 1048576 bytes per MB.
                    Show(info.Total > 0
                        ? L.T("正在下载 %d%%", (int)(info.Done * 100 / info.Total))
                        : L.T("正在下载 %.1f MB", info.Done / 1048576.0));
                    await Task.Delay(500);
                    // Later polls use UpdateAsync(false) instead of restarting the download; the
                    // loop ends once the state leaves downloading.
                    info = await shell.Core.UpdateAsync(false);
                }
                // Anything other than a ready state with a path counts as failure; the core's
                // error text is included when it gives one.
                if (info.State != "ready" || string.IsNullOrEmpty(info.Path))
                    throw new Exception(string.IsNullOrEmpty(info.Error) ? L.T("下载失败，请稍后重试") : L.T("下载失败：%s", info.Error));
                Show(L.T("正在校验安装包…"));
                // The handle shares only reading, so other processes cannot write to or delete the
                // file while it is checked and launched.
                using (var share = new FileStream(info.Path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    var invalid = await Task.Run(() => UpdateVerifier.Check(info.Path, info.Sha256Checked));
                    if (invalid != null) throw new Exception(invalid);   // 坏包不交安装器
                    try
                    {
                        // The runas verb requests elevation and needs UseShellExecute; the file is
                        // started with the /S argument.
                        Process.Start(new ProcessStartInfo(info.Path, "/S") { UseShellExecute = true, Verb = "runas" });
                    }
                    catch (Win32Exception w) when (w.NativeErrorCode == CoreProcess.ErrorCancelled)
                    {
                        throw new Exception(L.T("需要管理员授权才能安装更新"));
                    }
                    catch (Win32Exception w) when (w.NativeErrorCode == 2 || w.NativeErrorCode == 3)
                    {
                        // 文件被杀毒拦走/没下载到：ERROR_FILE_NOT_FOUND(2)/PATH_NOT_FOUND(3)，提示用户可重试
                        GuiLog.Error("运行更新安装包失败：" + w.Message + "（" + info.Path + "）");
                        throw new Exception(L.T("找不到下载的安装包，请点「重试」重新下载"));
                    }
                }
                Show(L.T("正在安装，完成后会自动重新打开…"));
            }
            catch (Exception e)
            {
                // Because retry is now set, the next click passes true to
                // StartUpdateDownloadAsync.
                Show(e.Message, error: true);
                retry = true;
                ok.Content = L.T("重试");
                ok.IsEnabled = later.IsEnabled = true;
            }
        }
    }
}

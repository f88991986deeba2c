/*
 * Shows a modal dialog with the current and offered versions and the changelog, and runs the
 * installer download and start from it. ShowUpdateDownloader builds the form, can hook the
 * download to the Shown event, blocks in ShowDialog and then returns the result field. Only the
 * download handler changes that field. The download runs as an async void handler on the UI
 * thread, and closing the window in any way cancels it through the shared CancellationTokenSource.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Zennorio.WinForms.Utils;

namespace Zennorio.Updater2.Gui
{
    /// <summary>
    /// Offers a new version with its changelog; Download fetches the installer and starts it.
    /// </summary>
    public class UpdaterForm : Form
    {
        private readonly LatestAppInstaller updater;
        private readonly string downloadDirPath;
        private readonly UpdaterIntegration integration;
        private readonly ProgressBar progressBar;
        private readonly Button downloadButton;
        private CancellationTokenSource downloadCancellation;
        /// <summary>
        /// Stays Cancel if the user closes the window or the download is cancelled. It becomes
        /// FailedToConnect on a download error and StartedInstaller once the installer has been
        /// started.
        /// </summary>
        private UpdateResult result = UpdateResult.Cancel;

        private UpdaterForm(LatestAppInstaller updater, string downloadDirPath, UpdaterIntegration integration,
            Changelog changelog, Version currentAppVersion)
        {
            this.updater = updater ?? throw new ArgumentNullException(nameof(updater));
            this.downloadDirPath = downloadDirPath;
            this.integration = integration ?? throw new ArgumentNullException(nameof(integration));

            WinFormsUtils.ApplyDefaultAutoScale(this);
            Text = WinFormsUtils.Translations.Get("UpdaterForm_Title", "Update available");
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;
            ClientSize = new System.Drawing.Size(420, 300);

            var versionsLabel = new Label
            {
                Left = 12, Top = 12, Width = 396, Height = 32,
                Text = WinFormsUtils.Translations.Get("UpdaterForm_CurrentVersion", "Current version:") + " " + currentAppVersion + Environment.NewLine +
                    WinFormsUtils.Translations.Get("UpdaterForm_NewVersion", "New version:") + " " + updater.Version,
            };
            // A null changelog gives an empty text box. Entries are separated by a blank line, and
            // each is shown as "v2.1.0 (yyyy-MM-dd)" with its text on the next line.
            var changelogTextBox = new TextBox
            {
                Left = 12, Top = 50, Width = 396, Height = 170,
                Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
                Text = string.Join(Environment.NewLine + Environment.NewLine, (changelog?.Entries ?? new Changelog.Entry[0])
                    .Select(e => $"v{e.Version} ({e.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)}){Environment.NewLine}{e.Text}")),
            };
            progressBar = new ProgressBar { Left = 12, Top = 230, Width = 396, Height = 23, Minimum = 0, Maximum = 100 };
            downloadButton = new Button { Left = 252, Top = 265, Width = 75, Height = 23, Text = WinFormsUtils.Translations.Get("UpdaterForm_Download", "Download") };
            var cancelButton = new Button { Left = 333, Top = 265, Width = 75, Height = 23, Text = WinFormsUtils.Translations.Get("UpdaterForm_Cancel", "Cancel") };
            downloadButton.Click += (sender, e) => DownloadAndStartInstaller();
            cancelButton.Click += (sender, e) => Close();
            Controls.AddRange(new Control[] { versionsLabel, changelogTextBox, progressBar, downloadButton, cancelButton });
            AcceptButton = downloadButton;
            ActiveControl = downloadButton;
        }

        /// <param name="startDownloadNow">True: the download starts as soon as the window shows.</param>
        public static UpdateResult ShowUpdateDownloader(LatestAppInstaller updater, string downloadDirPath, UpdaterIntegration integration,
            Changelog changelog, Version currentAppVersion, string appDirPath, IWin32Window owner, bool startDownloadNow)
        {
            using (var form = new UpdaterForm(updater, downloadDirPath, integration, changelog, currentAppVersion))
            {
                if (startDownloadNow)
                    form.Shown += (sender, e) => form.DownloadAndStartInstaller();

                form.ShowDialog(owner);
                return form.result;
            }
        }

        private async void DownloadAndStartInstaller()
        {
            // Disabled first, so a click or Enter (the AcceptButton) can't start a second
            // download. It is never enabled again, because every path below ends in Close.
            downloadButton.Enabled = false;
            downloadCancellation = new CancellationTokenSource();
            string installerPath;
            try
            {
                // A Progress<int> created on the UI thread posts its reports back to that thread,
                // so setting progressBar.Value here is allowed. The clamp keeps values outside
                // 0–100 from making the ProgressBar throw.
                var progress = new Progress<int>(percentage => progressBar.Value = Math.Max(0, Math.Min(100, percentage)));
                installerPath = await updater.DownloadInstallerAsync(downloadDirPath, integration, progress, downloadCancellation.Token);
            }
            catch (Exception ex)
            {
                // A cancellation comes from OnFormClosing, which means the user already chose to
                // close. Only a real failure is logged and changes the result.
                if (!downloadCancellation.IsCancellationRequested)
                {
                    Zennorio.Utils.ZennorioUtils.RaiseSilentErrorLog("Failed to download the installer!", ex);
                    result = UpdateResult.FailedToConnect;
                }
                Close();
                return;
            }

            // Starting the installer has its own try, so a failure shows the error together with
            // the installer's full path and leaves the downloaded file in place. In that case
            // result stays Cancel.
            try
            {
                integration.StartInstaller(installerPath);
                result = UpdateResult.StartedInstaller;
            }
            catch (Exception ex)
            {
                Zennorio.Utils.ZennorioUtils.RaiseSilentErrorLog("Failed to start the installer!", ex);
                MessageBox.Show(this, ex.Message + Environment.NewLine + Path.GetFullPath(installerPath),
                    WinFormsUtils.Translations.Get("UpdaterForm_Title", "Update available"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            Close();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // This is null until a download starts. Cancelling makes the pending download throw,
            // and DownloadAndStartInstaller catches that without logging it.
            downloadCancellation?.Cancel();
            base.OnFormClosing(e);
        }
    }
}

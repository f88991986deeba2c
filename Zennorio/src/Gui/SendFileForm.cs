/*
 * Runs a caller's task behind a modal progress dialog and hands its outcome back to the awaiting
 * caller. ShowAsync starts the task from the Shown event, so it runs inside ShowDialog's message
 * loop on the UI thread. When the task ends, RunAsync closes the form, ShowDialog returns, and
 * awaiting the task rethrows any exception or cancellation. Both the Cancel button and closing the
 * window go through RequestCancel.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Zennorio.WinForms.Utils;

namespace Zennorio.Gui
{
    /// <summary>
    /// A modal progress window for sending a file: it runs the task, shows its percentage and lets the user cancel it.
    /// </summary>
    public class SendFileForm : Form
    {
        private readonly ProgressBar progressBar;
        private readonly Button cancelButton;
        private readonly CancellationTokenSource cancellation = new CancellationTokenSource();
        private bool isTaskRunning;

        private SendFileForm()
        {
            WinFormsUtils.ApplyDefaultAutoScale(this);
            Text = WinFormsUtils.Translations.Get("SendFileForm_Title", "Sending...");
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new System.Drawing.Size(320, 80);

            progressBar = new ProgressBar { Left = 12, Top = 12, Width = 296, Height = 23, Minimum = 0, Maximum = 100 };
            cancelButton = new Button { Left = 233, Top = 45, Width = 75, Height = 23, Text = WinFormsUtils.Translations.Get("SendFileForm_Cancel", "Cancel") };
            cancelButton.Click += (sender, e) => RequestCancel();
            Controls.Add(progressBar);
            Controls.Add(cancelButton);
            CancelButton = cancelButton;
        }

        /// <summary>
        /// Shows the window while <paramref name="task"/> runs and closes it when the task ends.
        /// The task's exception (if any) is thrown from here.
        /// </summary>
        public static async Task ShowAsync(Func<CancellationToken, IProgress<int>, Task> task, Form parentForm)
        {
            if (task == null)
                throw new ArgumentNullException(nameof(task));

            using (var form = new SendFileForm())
            {
                Task running = null;
                // running stays null only if Shown never fires. In that case the task is never
                // started and ShowAsync just returns.
                form.Shown += (sender, e) => running = form.RunAsync(task);
                form.ShowDialog(parentForm);
                if (running != null)
                    await running;
            }
        }

        private async Task RunAsync(Func<CancellationToken, IProgress<int>, Task> task)
        {
            isTaskRunning = true;
            try
            {
                var progress = new Progress<int>(percentage => progressBar.Value = Math.Max(0, Math.Min(100, percentage)));
                await task(cancellation.Token, progress);
            }
            finally
            {
                // Cleared before Close, so OnFormClosing lets this close go through instead of
                // cancelling it. This runs whether the task finished, failed or was cancelled.
                isTaskRunning = false;
                Close();
            }
        }

        private void RequestCancel()
        {
            cancellation.Cancel();
            // Only the token is cancelled here. The window closes once the task notices the
            // cancellation and ends.
            cancelButton.Enabled = false;
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (isTaskRunning)
            {
                // Closed by the user: cancel, and close when the task has ended.
                RequestCancel();
                // Keeping the window open means the task's end, through RunAsync, is what closes
                // it.
                e.Cancel = true;
            }

            base.OnFormClosing(e);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                cancellation.Dispose();

            base.Dispose(disposing);
        }
    }
}

/*
 * Builds error report zips and handles crashes with them. BeginHandleUsingErrorReportForm puts the
 * exception text, the settings and the log files into a report and lets the caller add more. It
 * then shows ErrorReportForm on the owner's UI thread, or saves the report to the reports folder
 * when no window can be shown or one is already open. The form's send button goes through
 * TrySaveAndSendAsync, and BeginSendUnsentReports later picks up reports that were saved but not
 * sent. Print formats exceptions for both the report and the form.
 */
using System;
using System.Collections;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Zennorio.ErrorReport;
using Zennorio.Gui;
using Zennorio.Log;
using Zennorio.WinForms.Utils;

namespace rootdetector2
{
    /// <summary>
    /// A report zip (exception, caller, logs, and files such as the project that failed to open), saved to the
    /// reports folder of the app folder and sent to the error report service; unsent reports are sent later.
    /// </summary>
    public class RootDetector2ErrorReport : ErrorReport
    {
        /// <summary>
        /// 1 while an ErrorReportForm is open or about to open, 0 otherwise. It is set and cleared
        /// with Interlocked, so exceptions on several threads show only one form.
        /// </summary>
        private static int isFormShown;

        private RootDetector2ErrorReport(string contentType)
        {
            // The expected file name carries the content type, the app name, the version and the
            // process bitness. System.Version.Parse throws if MainForm.VersionString is not a
            // version.
            ExpectedFileName = ToFileName(contentType, "rootdetector2", System.Version.Parse(MainForm.VersionString), Environment.Is64BitProcess ? "x64" : "x86");
        }

        private static string ReportsDirectory => Path.Combine(MainForm.GetAppDirectory(), "reports");

        /// <summary>The exception for the logs: type, message, error codes, data, stack trace, then the inner exceptions.</summary>
        public static string Print(Exception ex)
        {
            var text = new StringBuilder();
            // Walks the InnerException chain. Each level after the first is headed by its depth,
            // e.g. "---> (inner exception 2)" for the inner exception of the inner exception.
            for (int depth = 0; ex != null; depth++)
            {
                if (depth > 0)
                    text.AppendLine().Append("---> (inner exception ").Append(depth).AppendLine(")");
                text.Append(ex.GetType().FullName).Append(": ").AppendLine(ex.Message);
                string errorCodes = ErrorReportBuilder.DescribeErrorCodes(ex);
                if (!string.IsNullOrEmpty(errorCodes))
                    text.AppendLine(errorCodes);
                foreach (DictionaryEntry entry in ex.Data)
                    text.Append("Data[").Append(entry.Key).Append("] = ").AppendLine(Convert.ToString(entry.Value));
                if (ex.StackTrace != null)
                    text.AppendLine(ex.StackTrace);
                // An AggregateException's InnerException is the first of its InnerExceptions, and
                // the loop reaches it next. So only the others are printed here, each recursively
                // with its own chain.
                if (ex is AggregateException aggregate && aggregate.InnerExceptions.Count > 1)
                {
                    foreach (var inner in aggregate.InnerExceptions.Skip(1))
                        text.AppendLine().AppendLine("---> (aggregated exception)").Append(Print(inner));
                }

                ex = ex.InnerException;
            }

            return text.ToString();
        }

        /// <summary>A report with the log files (Help → Send logs).</summary>
        public static RootDetector2ErrorReport FromLogs()
        {
            var report = new RootDetector2ErrorReport("Support");
            report.AddLogFiles();
            return report;
        }

        private void AddLogFiles()
        {
            string logDir = FLog.DirPath;
            if (string.IsNullOrEmpty(logDir) || !Directory.Exists(logDir))
                return;

            foreach (string path in Directory.GetFiles(logDir))
            {
                // Every log file goes under logs/ in the zip, keeping its own name.
                string zipPath = "logs/" + Path.GetFileName(path);
                if (path.EndsWith(".csv", StringComparison.OrdinalIgnoreCase))
                {
                    // The current log file is open for writing: read it while it stays open.
                    using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    using (var reader = new StreamReader(stream))
                        AddTextFile(zipPath, reader.ReadToEnd());
                }
                else
                {
                    AddFile(path, zipPath);
                }
            }
        }

        /// <returns>False if there is no such file (or it can't be added).</returns>
        public bool TryAddFileToZipRoot(string filePath)
        {
            try
            {
                // A missing or empty path just returns false without a warning; only failures
                // while adding the file are logged.
                if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
                    return false;
                AddFile(filePath);
                return true;
            }
            catch (Exception ex)
            {
                FLog.Warn("Failed to add file to the error report: " + filePath, ex);
                return false;
            }
        }

        /// <summary>Saves the report to the reports folder and sends it; if sending fails, it is sent at a later start.</summary>
        public async Task<bool> TrySaveAndSendAsync(CancellationToken cancellationToken, IProgress<int> progress)
        {
            // Item1 tells whether the report was sent now; Item2 holds the failure, which is
            // logged.
            var result = await ErrorReportDirectory.TrySaveAndSendAsync(this, ReportsDirectory, cancellationToken, progress);
            if (!result.Item1)
                FLog.Warn("The error report was not sent now; it will be sent later.", result.Item2);
            return result.Item1;
        }

        public static void BeginSendUnsentReports()
        {
            ErrorReportDirectory.BeginSendUnsentReports(ReportsDirectory);
        }

        /// <summary>
        /// Builds a report of the exception and offers to send it in a window (one at a time), from any thread.
        /// Without a window to show it on, the report is saved and sent at the next start.
        /// </summary>
        public static void BeginHandleUsingErrorReportForm(Form owner, IRootDetectorSettings settings, Exception exception,
            Action<RootDetector2ErrorReport> onReportCreated, string file, string member, int line)
        {
            try
            {
                var report = new RootDetector2ErrorReport("Crash");
                // exception.txt starts with the version, the OS and the caller's file, member and
                // line, followed by the printed exception.
                report.AddTextFile("exception.txt",
                    $"Version: {MainForm.VersionString}{Environment.NewLine}OS: {Environment.OSVersion}{Environment.NewLine}" +
                    $"Caller: {Path.GetFileName(file)}, {member}(), line {line}{Environment.NewLine}{Environment.NewLine}{Print(exception)}");
                // Each public property of IRootDetectorSettings becomes a Name=value line, read by
                // reflection from the given settings.
                if (settings != null)
                    report.AddTextFile("settings.txt", string.Join(Environment.NewLine,
                        typeof(IRootDetectorSettings).GetProperties().Select(p => p.Name + "=" + p.GetValue(settings))));
                report.AddLogFiles();
                // The caller can add its own files here, for example through TryAddFileToZipRoot,
                // before the report is shown or saved.
                onReportCreated?.Invoke(report);

                // The form needs an owner whose handle exists and that is not disposed.
                // CompareExchange moves the flag from 0 to 1 only for the first caller; any other
                // caller saves its report instead and leaves the flag alone.
                bool canShow = owner != null && owner.IsHandleCreated && !owner.IsDisposed;
                if (!canShow || Interlocked.CompareExchange(ref isFormShown, 1, 0) != 0)
                {
                    if (!ErrorReportDirectory.TrySave(report, ReportsDirectory, out _, out Exception saveException))
                        FLog.Warn("Failed to save the error report!", saveException);
                    return;
                }

                // The form is shown modally on the owner's thread. The finally block clears the
                // flag once the form is closed, even if showing it fails.
                bool invoked = owner.TryBeginInvokeIfRequired(() =>
                {
                    try
                    {
                        using (var form = new ErrorReportForm(report, exception))
                            form.ShowDialog(owner);
                    }
                    finally
                    {
                        Interlocked.Exchange(ref isFormShown, 0);
                    }
                }, false);
                if (!invoked)
                {
                    // The window went away meanwhile: save the report to be sent at the next start.
                    Interlocked.Exchange(ref isFormShown, 0);
                    if (!ErrorReportDirectory.TrySave(report, ReportsDirectory, out _, out Exception saveException))
                        FLog.Warn("Failed to save the error report!", saveException);
                }
            }
            catch (Exception ex)
            {
                // Any failure while building, showing or saving the report is only logged, not
                // rethrown.
                FLog.Error("Failed to handle the exception with an error report!", ex);
            }
        }

        /// <summary>Tells what happened and offers to send the report.</summary>
        private sealed class ErrorReportForm : Form
        {
            internal ErrorReportForm(RootDetector2ErrorReport report, Exception exception)
            {
                WinFormsUtils.ApplyDefaultAutoScale(this);
                Text = WinFormsUtils.Translations.Get("ErrorReportForm_Title", "Error");
                StartPosition = FormStartPosition.CenterParent;
                ShowInTaskbar = false;
                MinimizeBox = false;
                ClientSize = new Size(460, 300);

                var message = new Label
                {
                    Text = WinFormsUtils.Translations.Get("ErrorReportForm_Message", "An unexpected error occurred. Please send the error report, so that we can fix it."),
                    Location = new Point(12, 12), Size = new Size(436, 32), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                };
                // The details box shows the same exception text as exception.txt, unwrapped and
                // scrollable.
                var details = new TextBox
                {
                    Text = Print(exception), Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false,
                    Location = new Point(12, 50), Size = new Size(436, 205), Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                };
                var sendButton = new Button
                {
                    Text = WinFormsUtils.Translations.Get("ErrorReportForm_Send", "Send report"),
                    Location = new Point(242, 265), Size = new Size(100, 23), Anchor = AnchorStyles.Bottom | AnchorStyles.Right,
                };
                var closeButton = new Button
                {
                    Text = WinFormsUtils.Translations.Get("ErrorReportForm_DontSend", "Don't send"), DialogResult = DialogResult.Cancel,
                    Location = new Point(348, 265), Size = new Size(100, 23), Anchor = AnchorStyles.Bottom | AnchorStyles.Right,
                };
                sendButton.Click += async (sender, e) =>
                {
                    // Disabled first, so a second click cannot send the report twice. The form
                    // closes after sending whether it worked or not, and a send failure is only
                    // logged.
                    sendButton.Enabled = false;
                    try
                    {
                        await SendFileForm.ShowAsync(task: (cancellationToken, progress) => report.TrySaveAndSendAsync(cancellationToken, progress), parentForm: this);
                    }
                    catch (Exception ex)
                    {
                        FLog.Error("Failed to send error report!", ex);
                    }
                    Close();
                };
                Controls.AddRange(new Control[] { message, details, sendButton, closeButton });
                // Escape acts as "Don't send". The send button starts with the focus, so Enter
                // sends.
                CancelButton = closeButton;
                ActiveControl = sendButton;
            }
        }
    }
}

/*
 * These facts check how error reports are printed, zipped with the log files and uploaded to a
 * local ServerUnderTest, and how reports that fail to upload are kept and sent later. Each
 * instance points the static FLog at a fresh log directory holding one older compressed log and
 * today's CSV, so the expected zip contents are known. reportsDir is where saved but unsent
 * reports wait.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using Xunit;
using Zennorio.Log;

namespace rootdetector2.Tests
{
    public class ErrorReportTests : IDisposable
    {
        /// <summary>
        /// The reports folder lives under a fresh app directory, so it starts empty for each fact.
        /// </summary>
        private readonly string reportsDir = Path.Combine(TestDirs.NewAppDirectory(), "reports");
        private readonly string logDir = TestDirs.NewTempDir();
        private readonly ServerUnderTest server = new ServerUnderTest();

        public ErrorReportTests()
        {
            // Closing first makes the next entry open a new file in logDir instead of going to a
            // file left open by an earlier fact.
            FLog.CloseCurrentLogFile();
            FLog.DirPath = logDir;
            FLog.FileNamePrefix = "rd2log_";
            // This file stands for an already compressed log of an earlier day; only its name and
            // presence matter.
            File.WriteAllText(Path.Combine(logDir, "rd2log_2020-01-01.csv.zst"), "older, compressed");
            // Writing an entry makes today's uncompressed CSV exist.
            FLog.Debug("an entry of today");
        }

        public void Dispose()
        {
            FLog.CloseCurrentLogFile();
            server.Dispose();
        }

        private static string[] ZipEntries(string zipPath)
        {
            using (var zip = ZipFile.OpenRead(zipPath))
                return zip.Entries.Select(e => e.FullName).OrderBy(n => n).ToArray();
        }

        [Fact]
        public void The_exception_text_holds_the_inner_exceptions_and_the_data()
        {
            var inner = new FileNotFoundException("tree.rdm is gone");
            var outer = new IOException("Failed to load project file!", inner);
            outer.Data["ProjectPathThatFailedToOpen"] = "/tmp/tree.rdm";

            // Print writes the outer exception first, with its Data entries, and then the inner
            // exception with its HResult.
            string text = RootDetector2ErrorReport.Print(outer);

            Assert.Contains("System.IO.IOException: Failed to load project file!", text);
            Assert.Contains("Data[ProjectPathThatFailedToOpen] = /tmp/tree.rdm", text);
            Assert.Contains("System.IO.FileNotFoundException: tree.rdm is gone", text);
            Assert.Contains("HResult: 0x80070002", text);
            Assert.True(text.IndexOf("Failed to load") < text.IndexOf("tree.rdm is gone"));
        }

        [Fact]
        public void A_report_is_sent_with_the_logs_and_leaves_nothing_behind()
        {
            var report = RootDetector2ErrorReport.FromLogs();
            string projectFile = Path.Combine(TestDirs.NewTempDir(), "tree.rdm");
            File.WriteAllText(projectFile, "{}");
            // Files added here go to the zip root; a null or missing path returns false instead of
            // throwing.
            Assert.True(report.TryAddFileToZipRoot(projectFile));
            Assert.False(report.TryAddFileToZipRoot(null));
            Assert.False(report.TryAddFileToZipRoot(projectFile + ".missing"));

            // Blocking on the task's Result waits for the upload, and true means it succeeded.
            Assert.True(report.TrySaveAndSendAsync(CancellationToken.None, null).Result);

            string uploaded = Assert.Single(Directory.GetFiles(server.UploadsDir));
            Assert.Contains("_Support_rootdetector2_v2.0.0_", Path.GetFileName(uploaded));
            var entries = ZipEntries(uploaded);
            Assert.Contains("tree.rdm", entries);
            Assert.Contains("logs/rd2log_2020-01-01.csv.zst", entries);
            // Exactly one plain CSV is expected, today's file, placed under logs/ next to the
            // compressed one.
            Assert.Single(entries, e => e.StartsWith("logs/rd2log_") && e.EndsWith(".csv"));
            // After a successful upload the saved report is removed from reportsDir.
            Assert.Empty(Directory.GetFiles(reportsDir));
        }

        [Fact]
        public void A_report_that_could_not_be_sent_is_sent_at_the_next_start()
        {
            server.Stop();
            // With the server down the send returns false and the report stays saved in
            // reportsDir.
            Assert.False(RootDetector2ErrorReport.FromLogs().TrySaveAndSendAsync(CancellationToken.None, null).Result);
            string unsent = Assert.Single(Directory.GetFiles(reportsDir));

            server.Start();
            // The sending runs in the background, so WaitUntil polls until reportsDir is empty.
            RootDetector2ErrorReport.BeginSendUnsentReports();

            Assert.True(TestDirs.WaitUntil(() => Directory.GetFiles(reportsDir).Length == 0));
            Assert.Equal(Path.GetFileName(unsent), Path.GetFileName(Assert.Single(Directory.GetFiles(server.UploadsDir))));
        }
    }
}

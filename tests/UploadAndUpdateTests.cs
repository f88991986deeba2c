/*
 * Exercises uploading of error report files and the update check against a local server. xUnit
 * makes a new instance per test, so each test gets its own server on a fresh port and disposes it
 * afterwards; two tests stop the server first to cover the offline path. The update test serves a
 * metadata JSON, an installer and a CSV changelog from the server's files folder, then reads them
 * back through the updater classes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;
using Zennorio.ErrorReport;
using Zennorio.Updater2;

namespace rootdetector2.Tests
{
    public class UploadAndUpdateTests : IDisposable
    {
        private readonly ServerUnderTest server = new ServerUnderTest();

        public void Dispose() => server.Dispose();

        [Fact]
        public void A_report_file_is_uploaded_and_then_deleted()
        {
            string file = Path.Combine(TestDirs.NewTempDir(), "2026-01-02T03-04-05Z_Support_rootdetector2.zip");
            // 50000 bytes cycling through 0–255, since the byte cast wraps, so the comparison
            // checks a binary body rather than a short text.
            byte[] bytes = Enumerable.Range(0, 50000).Select(i => (byte)i).ToArray();
            File.WriteAllBytes(file, bytes);

            // .Result blocks until the send ends; Item1 is success and Item2 the exception, if
            // any.
            var result = ErrorReportDirectory.TrySendAsync(file, CancellationToken.None).Result;

            Assert.True(result.Item1, result.Item2?.ToString());
            // A successful send removes the local file, and the server stores it under the same
            // name.
            Assert.False(File.Exists(file));
            Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(server.UploadsDir, Path.GetFileName(file))));
        }

        [Fact]
        public void With_the_server_down_the_report_file_stays()
        {
            // Stopped before sending, so the connection fails.
            server.Stop();
            string file = Path.Combine(TestDirs.NewTempDir(), "report.zip");
            File.WriteAllText(file, "zip");

            var result = ErrorReportDirectory.TrySendAsync(file, CancellationToken.None).Result;

            Assert.False(result.Item1);
            Assert.NotNull(result.Item2);
            // A failed send keeps the file for a later try.
            Assert.True(File.Exists(file));
        }

        [Fact]
        public void The_latest_version_its_installer_and_the_changelog_are_downloaded()
        {
            server.AddFile("rootdetector/latest.json",
                "{ \"version\": \"9.9\", \"installer_url\": \"https://files.vendor.example/rootdetector/setup.exe\", \"offer_downgrade\": true }");
            server.AddFile("rootdetector/setup.exe", "installer bytes");
            // The quoted field keeps its comma, so this row parses to the text "New map, faster".
            server.AddFile("rootdetector/changelog.csv", "version,date,text\r\n9.9,2026-12-01,\"New map, faster\"\r\n2.0,2026-01-15,First\r\n");
            var integration = new UpdaterIntegration();
            var clientInfo = LatestAppInstaller.MetadataFileUrl.GetClientInfoDict(new Version(2, 0, 0), TestDirs.NewTempDir());

            var latest = LatestAppInstaller.DownloadLatestInfo(LatestAppInstaller.MetadataFileUrl.GetRootDetector(clientInfo), clientInfo, integration, null);

            Assert.Equal(new Version(9, 9), latest.Version);
            // Running 2.0.0, older than 9.9, is no downgrade case; running 10.0, newer, with
            // offer_downgrade true, is one.
            Assert.False(latest.OfferDowngrade(new Version(2, 0, 0)));
            Assert.True(latest.OfferDowngrade(new Version(10, 0)));

            string downloadDir = Path.Combine(TestDirs.NewTempDir(), "download");
            string installer = latest.DownloadInstallerAsync(downloadDir, integration, null, CancellationToken.None).Result;
            // The installer file is named after the last segment of installer_url.
            Assert.Equal(Path.Combine(downloadDir, "setup.exe"), installer);
            Assert.Equal("installer bytes", File.ReadAllText(installer));

            Assert.True(Changelog.TryDownloadFrom("https://files.vendor.example/rootdetector/changelog.csv", integration, out var changelog));
            // Entries keep file order, and the header row is skipped.
            Assert.Equal(new[] { ("9.9", "New map, faster"), ("2.0", "First") },
                changelog.Entries.Select(e => (e.Version.ToString(), e.Text)).ToArray());
            Assert.Equal(new DateTime(2026, 12, 1), changelog.Entries[0].Date);
        }

        [Fact]
        public void Without_a_server_the_update_check_answers_null_quickly()
        {
            server.Stop();
            var integration = new UpdaterIntegration();
            var clientInfo = LatestAppInstaller.MetadataFileUrl.GetClientInfoDict(new Version(2, 0, 0), null);
            var stopwatch = Stopwatch.StartNew();

            var latest = LatestAppInstaller.DownloadLatestInfo(LatestAppInstaller.MetadataFileUrl.GetRootDetector(clientInfo), clientInfo, integration, null);

            Assert.Null(latest);
            // A refused local connection must return soon rather than wait out a long timeout.
            Assert.True(stopwatch.Elapsed < TimeSpan.FromSeconds(5));
            // The changelog download fails as well and answers false.
            Assert.False(Changelog.TryDownloadFrom("https://files.vendor.example/rootdetector/changelog.csv", integration, out _));
        }
    }
}

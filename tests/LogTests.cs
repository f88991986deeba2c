/*
 * These facts check the static FLog logger. They cover the CSV files it writes into DirPath with
 * the FileNamePrefix, its LogFileOpened and Logging callbacks, the compression of older CSVs to
 * .zst, and the cleanup by directory size and by file count that runs when a log file opens.
 * Because FLog is static, each instance closes the current file and repoints the logger at a fresh
 * directory, and Dispose clears the Logging callback so later entries do not land in a stale list.
 * A second logger, Zennorio.FLog.FLog, is checked for the same file-count rule.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;
using Zennorio.Log;
using ZstdSharp;

namespace rootdetector2.Tests
{
    public class LogTests : IDisposable
    {
        private readonly string dir = TestDirs.NewTempDir();

        public LogTests()
        {
            // Without closing, the next entry could go to a file still open in another fact's
            // directory.
            FLog.CloseCurrentLogFile();
            FLog.DirPath = dir;
            FLog.FileNamePrefix = "test_";
        }

        public void Dispose()
        {
            FLog.CloseCurrentLogFile();
            FLog.Logging = null;
        }

        [Fact]
        public void Entries_are_written_to_a_csv_file_and_raise_the_events()
        {
            var opened = new ManualResetEventSlim();
            string openedPath = null;
            Action<string, DateTime> onOpened = (path, _) =>
            {
                if (Path.GetDirectoryName(path) != dir)
                    return; // raised late for another test's file: FLog raises the event from a task
                openedPath = path;
                opened.Set();
            };
            var messages = new List<string>();
            FLog.LogFileOpened += onOpened;
            // Logging receives each entry as an object with a Message, and only the messages are
            // kept.
            FLog.Logging = entry => messages.Add(entry.Message);
            try
            {
                FLog.Debug("first debug");
                FLog.Warn("second warn");
                FLog.Error("third error", new InvalidOperationException("broken thing"));
                FLog.CloseCurrentLogFile();

                // The event can come after the entries were written, so this waits up to 5 s.
                Assert.True(opened.Wait(TimeSpan.FromSeconds(5)));
            }
            finally
            {
                FLog.LogFileOpened -= onOpened;
            }

            var expected = new[] { "first debug", "second warn", "third error" };
            // Where keeps only the three expected messages in their arrival order, so entries from
            // other sources are ignored.
            Assert.Equal(expected, messages.Where(expected.Contains)); // (a MainForm of another test may log too)
            var file = Assert.Single(Directory.GetFiles(dir, "test_*.csv"));
            Assert.Equal(file, openedPath);
            var text = File.ReadAllText(file);
            // The file holds the level names, and the Error entry includes its exception's
            // message.
            Assert.Contains("Debug", text);
            Assert.Contains("Warning", text);
            Assert.Contains("broken thing", text);
            Assert.True(text.IndexOf("first debug") < text.IndexOf("third error"));
        }

        [Fact]
        public void CompressCsvFiles_compresses_older_logs_and_leaves_the_current_one()
        {
            var olderPath = Path.Combine(dir, "test_2020-01-01.csv");
            File.WriteAllText(olderPath, "Timestamp,Level,Message\r\nold,Debug,older entry\r\n");
            FLog.Debug("current entry");

            // The older file is compressed and removed, while the current CSV, still in use, is
            // left as it is.
            Assert.True(FLog.CompressCsvFiles());

            Assert.False(File.Exists(olderPath));
            using (var input = File.OpenRead(olderPath + ".zst"))
            using (var decompressed = new DecompressionStream(input))
            using (var reader = new StreamReader(decompressed))
            {
                // Decompressing with ZstdSharp must give back the exact original text, line
                // endings included.
                Assert.Equal("Timestamp,Level,Message\r\nold,Debug,older entry\r\n", reader.ReadToEnd());
            }

            Assert.Single(Directory.GetFiles(dir, "test_*.csv"));
        }

        [Fact]
        public void Opening_a_log_file_deletes_the_oldest_files_beyond_the_size_quota()
        {
            var oldest = Path.Combine(dir, "test_2020-01-01.csv");
            var newer = Path.Combine(dir, "test_2020-01-02.csv");
            // Two 600 KiB files make 1200 KiB, above the 1 MB quota set below.
            File.WriteAllBytes(oldest, new byte[600 * 1024]);
            File.WriteAllBytes(newer, new byte[600 * 1024]);
            // The last-write times are set to agree with the dates in the names, so both point to
            // the same oldest file.
            File.SetLastWriteTimeUtc(oldest, new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc));
            File.SetLastWriteTimeUtc(newer, new DateTime(2020, 1, 2, 0, 0, 0, DateTimeKind.Utc));
            // MaxDirSizeMB is static, so it is restored in finally to keep other facts on their
            // quota.
            var maxSizeBefore = FLog.MaxDirSizeMB;
            FLog.MaxDirSizeMB = 1;
            try
            {
                // This first entry after the constructor's close opens a new file, which runs the
                // cleanup. Deleting the oldest file brings 1200 KiB down to 600 KiB, within 1 MB,
                // so the newer file stays and the new log makes two files.
                FLog.Debug("opens a new log file");
            }
            finally
            {
                FLog.MaxDirSizeMB = maxSizeBefore;
            }

            Assert.False(File.Exists(oldest));
            Assert.True(File.Exists(newer));
            Assert.Equal(2, Directory.GetFiles(dir).Length);
        }

        [Fact]
        public void Opening_a_log_file_deletes_only_its_own_oldest_files_beyond_the_file_count()
        {
            string olderFLogDir = Path.Combine(dir, "flog");
            Directory.CreateDirectory(olderFLogDir);
            // The second logger is pointed at a subdirectory, so both loggers are checked against
            // the same set of files.
            Zennorio.FLog.FLog.DirPath = olderFLogDir;
            Zennorio.FLog.FLog.FileNamePrefix = "test_";
            // Each directory gets one file of another prefix and two test_ files.
            foreach (var logDir in new[] { dir, olderFLogDir })
                foreach (var name in new[] { "other_2019-01-01.csv", "test_2020-01-01.csv", "test_2020-01-02.csv" })
                    File.WriteAllText(Path.Combine(logDir, name), "");
            // With a count of 1 only the oldest test_ file is expected to go, while the file of
            // another prefix is neither counted nor deleted.
            FLog.MaxLogFileCount = 1;
            Zennorio.FLog.FLog.MaxLogFileCount = 1;
            try
            {
                FLog.Debug("opens a new log file");
                Zennorio.FLog.FLog.Debug("opens a new log file");
            }
            finally
            {
                // Both limits are static and reset to 180. The second logger's file is closed here
                // because the constructor and Dispose only handle the first logger.
                FLog.MaxLogFileCount = 180;
                Zennorio.FLog.FLog.MaxLogFileCount = 180;
                Zennorio.FLog.FLog.CloseCurrentLogFile();
            }

            foreach (var logDir in new[] { dir, olderFLogDir })
            {
                Assert.True(File.Exists(Path.Combine(logDir, "other_2019-01-01.csv"))); // another program's log
                Assert.False(File.Exists(Path.Combine(logDir, "test_2020-01-01.csv")));
                Assert.True(File.Exists(Path.Combine(logDir, "test_2020-01-02.csv")));
            }
        }
    }
}

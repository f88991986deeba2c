/*
 * Keeps the log directory's settings and its file-naming rule. Files are named prefix, then local
 * date as yyyy-MM-dd, then ".csv", and ".csv.zst" is also recognised as a compressed log. Settings
 * live in fields that are read and replaced through Interlocked, so any thread can change them
 * without FLog's lock. AppendOrCreateFile applies a file-count quota and a size quota first, and
 * only logs their failures through FLog. It then opens today's file for appending, and
 * TryParseFileName reverses the name for the count quota.
 */
using Zennorio.Utils;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;

namespace Zennorio.Log
{
    /// <summary>Central place for the invariants concerning log files.</summary>
    internal static class LogFilesDir
    {
        /// <summary>
        /// Null until set: AppendOrCreateFile then throws InvalidOperationException, and
        /// ListFilePaths returns an empty array because the directory check fails.
        /// </summary>
        private static string _dirPath = null;
        private static string _fileNamePrefix = "log_";
        private static int _maxFileCount = 180;
        private static int _maxDirSizeMB = 100;

        private const string FileExt = ".csv";
        /// <summary>
        /// Ten is the length of the text DateFormat produces, and TryParseFileName relies on it to
        /// split prefix from date.
        /// </summary>
        private const int DateCharCount = 10;
        private const string DateFormat = "yyyy-MM-dd";

        internal static string DirPath
        {
            // CompareExchange with the same comparand and value never changes the field; it only
            // serves as an atomic read.
            get { return Interlocked.CompareExchange(ref _dirPath, null, null); }
            set { Interlocked.Exchange(ref _dirPath, value); }
        }

        internal static string FileNamePrefix
        {
            get { return Interlocked.CompareExchange(ref _fileNamePrefix, null, null); }
            set { Interlocked.Exchange(ref _fileNamePrefix, value); }
        }

        internal static int MaxFileCount
        {
            get { return Interlocked.CompareExchange(ref _maxFileCount, 0, 0); }
            set
            {
                // Zero and negative counts throw, so the quota loop always keeps at least one
                // matching file.
                if (value <= 0)
                    throw new ArgumentOutOfRangeException();

                Interlocked.Exchange(ref _maxFileCount, value);
            }
        }

        internal static int MaxDirSizeMB
        {
            get { return Interlocked.CompareExchange(ref _maxDirSizeMB, 0, 0); }
            set
            {
                if (value <= 0)
                    throw new ArgumentOutOfRangeException();

                Interlocked.Exchange(ref _maxDirSizeMB, value);
            }
        }

        internal static string[] ListFilePaths()
        {
            var dirPath = DirPath;
            if (!Directory.Exists(dirPath))
                return Array.Empty<string>();

            // Returns raw and compressed logs from the top directory only, and includes .csv files
            // whatever their prefix.
            return Directory.GetFiles(dirPath, $"*{FileExt}", SearchOption.TopDirectoryOnly)
                .Concat(Directory.GetFiles(dirPath, $"*{FileExt}.zst", SearchOption.TopDirectoryOnly)).ToArray();
        }

        internal static FileStream AppendOrCreateFile(out string filePath, out DateTime timestamp, out bool isNewFile)
        {
            try
            {
                // The two quota steps are guarded separately, so a failure in one still lets the
                // other run and the file still gets opened.
                EnforceFileCountQuota();
            }
            catch (Exception ex)
            {
                FLog.CloseFileAndLogErrorToMemory("Failed to apply \"max file count\" quota to log directory!", ex);
            }

            try
            {
                EnforceDirSizeQuota();
            }
            catch (Exception ex)
            {
                FLog.CloseFileAndLogErrorToMemory("Failed to apply size quota to log directory!", ex);
            }

            var dirPath = DirPath;
            // Checked only after the quotas; they return early or find no files when no directory
            // is set.
            if (string.IsNullOrEmpty(dirPath))
                throw new InvalidOperationException("Please specify the log directory using FLog.DirPath");

            Directory.CreateDirectory(dirPath);
            // The timestamp returned here comes from DateTime.Now, and FLog keeps its date as the
            // start date of the open file.
            filePath = Path.Combine(dirPath, GetCurrentFileName(out timestamp));
            // Tells CsvLogFile whether to write the header row; an existing file is assumed to
            // have one already.
            isNewFile = !File.Exists(filePath);

            // OpenOrCreate keeps existing content, and seeking to the end makes writes append.
            // FileShare.Read lets other processes read the file while it is open.
            var fileStream = new FileStream(filePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);
            if (!isNewFile)
                fileStream.Seek(0L, SeekOrigin.End);

            return fileStream;
        }

        private static void EnforceFileCountQuota()
        {
            // Counts only files whose parsed prefix equals the current prefix, ignoring case,
            // sorted oldest date first. A raw and a compressed file for the same date count as
            // two.
            var logFiles = ListFilePaths()
                .Where(path => TryParseFileName(Path.GetFileName(path), out var prefix, out _) && string.Equals(prefix, FileNamePrefix, StringComparison.OrdinalIgnoreCase))
                .Select(path =>
                {
                    TryParseFileName(Path.GetFileName(path), out _, out var timestamp);
                    return (timestamp, filePath: path);
                }).OrderBy(tuple => tuple.Item1).ToList();

            // With MaxFileCount 180 and 182 matching files, the two oldest are deleted.
            while (logFiles.Count > MaxFileCount)
            {
                var oldest = logFiles[0];
                logFiles.RemoveAt(0);
                File.Delete(oldest.filePath);
            }
        }

        private static void EnforceDirSizeQuota()
        {
            var dirPath = DirPath;
            if (!Directory.Exists(dirPath))
                return;

            var maxSizeMB = MaxDirSizeMB;
            // The long factors keep the product from overflowing int: 100 MB becomes 104,857,600
            // bytes.
            var sizeLimitBytes = maxSizeMB * 1024L * 1024L;

            // Any single listed file at least as large as the whole limit is deleted outright,
            // before DirectorySize.EnforceQuota is given the limit in MB.
            ListFilePaths()
                .Where(path => new FileInfo(path).Length >= sizeLimitBytes)
                .ToList()
                .ForEach(f => File.Delete(f));

            DirectorySize.EnforceQuota(dirPath, maxSizeMB, false, default);
        }

        internal static string GetCurrentFileName(out DateTime now)
        {
            // Local time, so the file name changes at local midnight.
            now = DateTime.Now;
            return ToFileName(now);
        }

        internal static string GetCurrentFileNameTimestamp()
        {
            return ToFileNameTimestamp(DateTime.Now);
        }

        private static string ToFileName(DateTime dt)
        {
            return $"{FileNamePrefix}{ToFileNameTimestamp(dt)}{FileExt}";
        }

        internal static string ToFileNameTimestamp(DateTime dt)
        {
            // Unspecified is rejected so that the local date in a name is never taken from a value
            // of unknown kind; Utc and Local values both convert.
            if (dt.Kind == DateTimeKind.Unspecified)
                throw new ArgumentException($"{nameof(DateTimeKind)}.{nameof(DateTimeKind.Unspecified)} is not supported!");

            return dt.ToLocalTime().ToString(DateFormat, CultureInfo.InvariantCulture);
        }

        /// <remarks>Timestamps are assumed to be at UTC.</remarks>
        public static bool TryParseFileName(string fileName, out string prefix, out DateTime date)
        {
            prefix = null;
            date = default;

            if (string.IsNullOrEmpty(fileName))
                return false;

            // At least 15 characters: one prefix character, ten date characters and ".csv". A
            // ".csv.zst" name can pass this and still fail the date-length check below.
            var fileWithoutExtensionMinLength = 1 + DateCharCount + FileExt.Length;
            if (fileName.Length < fileWithoutExtensionMinLength)
                return false;

            var fileWithoutExtension = default(string);

            if (fileName.EndsWith(FileExt, StringComparison.OrdinalIgnoreCase))
                fileWithoutExtension = fileName.Substring(0, fileName.Length - FileExt.Length);
            else if (fileName.EndsWith($"{FileExt}.zst", StringComparison.OrdinalIgnoreCase))
                fileWithoutExtension = fileName.Substring(0, fileName.Length - $"{FileExt}.zst".Length);
            else
                return false;

            if (fileWithoutExtension.Length < DateCharCount)
                return false;

            // The prefix is everything before the last ten characters and may be empty for a
            // compressed name. The date parses as UTC midnight with Kind Utc, so sorting by it is
            // consistent.
            prefix = fileWithoutExtension.Substring(0, fileWithoutExtension.Length - DateCharCount);
            return DateTime.TryParseExact(fileWithoutExtension.Substring(prefix.Length), DateFormat,
                CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                out date);
        }
    }
}

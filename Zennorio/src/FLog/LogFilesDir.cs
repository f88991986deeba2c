/*
 * Manages the folder of daily CSV log files. Each file is named prefix + UTC date + ".csv".
 * Today's file is opened for appending, or created if missing. Each time a file is opened, the
 * oldest matching files beyond MaxFileCount are deleted. Settings are read and written with
 * Interlocked, so they can change from any thread without FLog's lock.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;

namespace Zennorio.FLog
{
    internal static class LogFilesDir
    {
        private const string FileExt = ".csv";
        private const int DateCharCount = 10;
        private const string DateFormat = "yyyy-MM-dd";

        /// <summary>
        /// There is no default directory; AppendOrCreateFile throws until DirPath is set.
        /// </summary>
        private static string _dirPath = null;
        private static string _fileNamePrefix = "log_";
        private static int _maxFileCount = 180;

        internal static string DirPath
        {
            get
            {
                // CompareExchange with equal compare and replacement values never changes the
                // field, so here it acts as an atomic read.
                return Interlocked.CompareExchange(ref _dirPath, null, null);
            }

            set
            {
                Interlocked.Exchange(ref _dirPath, value);
            }
        }

        internal static string FileNamePrefix
        {
            get
            {
                return Interlocked.CompareExchange(ref _fileNamePrefix, null, null);
            }

            set
            {
                Interlocked.Exchange(ref _fileNamePrefix, value);
            }
        }

        internal static int MaxFileCount
        {
            get
            {
                return Interlocked.CompareExchange(ref _maxFileCount, 0, 0);
            }

            set
            {
                // Zero or negative values throw, so the limit always allows at least one file.
                if(value <= 0)
                {
                    throw new ArgumentOutOfRangeException();
                }
                Interlocked.Exchange(ref _maxFileCount, value);
            }
        }

        /// <summary>
        /// Returns an empty array when the directory is missing. Only *.csv files directly inside
        /// the directory are listed.
        /// </summary>
        internal static string[] ListFilePaths()
        {
            var logFileDirPath = DirPath;
            if(!Directory.Exists(logFileDirPath))
            {
                return new string[0];
            }
            return Directory.GetFiles(logFileDirPath, "*" + FileExt, SearchOption.TopDirectoryOnly);
        }

        internal static FileStream AppendOrCreateFile(out string filePath, out DateTime timestamp, out bool isNewFile)
        {
            // This runs before today's file is created, so a file created by this call is not
            // counted against the limit it applies.
            DeleteOldFiles();

            var logFileDirPath = DirPath;
            if(string.IsNullOrEmpty(logFileDirPath))
            {
                throw new InvalidOperationException("Please specify the log directory using FLog.DirPath");
            }
            Directory.CreateDirectory(logFileDirPath);

            // The UTC time picks the file name and is returned as timestamp; FLog uses its date to
            // decide when to roll over.
            timestamp = DateTime.UtcNow;
            filePath = Path.Combine(logFileDirPath, ToFileName(timestamp));
            isNewFile = !File.Exists(filePath);
            // OpenOrCreate keeps existing content, and seeking to the end makes writes append.
            // FileShare.Read lets others read the file while it is open, but not write to it.
            var stream = new FileStream(filePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);
            if(!isNewFile)
            {
                _ = stream.Seek(0, SeekOrigin.End);
            }
            return stream;
        }

        /// <summary>
        /// Only files whose names parse and whose prefix matches the current FileNamePrefix,
        /// ignoring case, are counted; other files are left alone. They are sorted oldest first:
        /// with MaxFileCount 180 and 182 matching files, the two oldest are deleted. File.Delete
        /// errors propagate to the caller.
        /// </summary>
        internal static void DeleteOldFiles()
        {
            var sortedDatePathTuples = ListFilePaths()
                .Where(path => TryParseFileName(Path.GetFileName(path), out var prefix, out var _) && string.Equals(prefix, FileNamePrefix, StringComparison.OrdinalIgnoreCase))
                .Select(path =>
                {
                    _ = TryParseFileName(Path.GetFileName(path), out var _, out var date);
                    return (date, path);
                })
                .OrderBy(tuple => tuple.date)
                .ToList();

            // Note: MaxFileCount could still be have changed meanwhile by the user (~HACK)
            while (sortedDatePathTuples.Count > MaxFileCount)
            {
                var toDelete = sortedDatePathTuples[0];
                sortedDatePathTuples.RemoveAt(0);
                File.Delete(toDelete.path);
            }
        }

        private static string ToFileName(DateTime dt)
        {
            if (dt.Kind == DateTimeKind.Unspecified)
            {
                throw new ArgumentException("DateTimeKind.Unspecified is not supported!");
            }
            var universalDay = dt.ToUniversalTime().ToString(DateFormat, CultureInfo.InvariantCulture);
            return FileNamePrefix + universalDay + FileExt;
        }

        public static bool TryParseFileName(string fileName, out string prefix, out DateTime date)
        {
            prefix = null;
            date = default;
            if(string.IsNullOrEmpty(fileName))
            {
                return false;
            }

            // 10 date characters + 4 extension characters + 1, so a name needs at least one prefix
            // character before the date.
            var minLength = DateCharCount + FileExt.Length + 1;
            if(fileName.Length < minLength)
            {
                return false;
            }
            if(!fileName.EndsWith(FileExt, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            var fileNameNoExt = fileName.Substring(0, fileName.Length - FileExt.Length);
            // The prefix is everything before the last 10 characters of the name without its
            // extension.
            prefix = fileNameNoExt.Substring(0, fileNameNoExt.Length - DateCharCount);
            // Fails unless those 10 characters are exactly in yyyy-MM-dd form; the result is a UTC
            // date.
            return DateTime.TryParseExact(
                fileNameNoExt.Substring(prefix.Length),
                DateFormat,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                out date);
        }
    }
}

using CsvHelper;
using CsvHelper.Configuration;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace Zennorio.Log
{
    /// <summary>
    /// Static logger. Each entry goes to the Logging callback, then to the open CSV file. Otherwise
    /// it waits in memoryLog until a file opens or FlushMemoryLogToString takes it. All state is
    /// guarded by syncLock, and _NotLocked methods expect the caller to hold it.
    /// </summary>
    public static class FLog
    {
        private static readonly object syncLock = new object();
        private static readonly char[] DirectorySeparatorChars = new[] { '\\', '/' };
        private static readonly DateTime MinDateTimeUtc = new DateTime(0L, DateTimeKind.Utc);

        private static Func<Exception, string> _exceptionFormatter;

        private static CsvLogFile currentLogFile;
        private static DateTime currentLogFileStartDate = MinDateTimeUtc;
        private static bool _allowCreatingLogFiles = true;
        private static readonly List<RawLogEntry> memoryLog = new List<RawLogEntry>();
        public static event Action<string, DateTime> LogFileOpened;

        public static void Debug(string message, Exception exception = null,
            [CallerFilePath] string file = "", [CallerMemberName] string member = "",
            [CallerLineNumber] int line = 0)
        {
            SaveLog("Debug", message, exception, file, member, line);
        }

        public static void Warn(string message, Exception exception = null,
             [CallerFilePath] string file = "", [CallerMemberName] string member = "",
             [CallerLineNumber] int line = 0)
        {
            SaveLog("Warning", message, exception, file, member, line);
        }

        public static void Error(string message, Exception exception = null,
            [CallerFilePath] string file = "", [CallerMemberName] string member = "",
            [CallerLineNumber] int line = 0)
        {
            SaveLog("Error", message, exception, file, member, line);
        }

        private static void SaveLog(string level, string message, Exception exception, string file, string member,
            int line)
        {
            lock (syncLock)
            {
                try
                {
                    var logEntry =
                        RawLogEntry.From(level, message, FormatException_NotLocked(exception), ToFileName(file),
                            member, line);
                    // The callback sees every entry, even those that later fail to reach the file.
                    // It runs under the lock, so other logging threads wait for it.
                    TryInvokeLoggingCallback(logEntry);

                    var ok = TryAppendToFileLog_NotLocked(logEntry);
                    if (ok)
                        return;

                    // Only an entry the file did not take is kept in memory, so nothing is stored
                    // twice.
                    AppendToMemoryLog_NotLocked(logEntry);
                }
                catch (Exception ex)
                {
                    // Any failure closes the file, so the next entry tries to open one afresh.
                    CloseFileAndLogErrorToMemory("Logging failed!", ex);
                }
            }
        }

        /// <summary>
        /// This must not throw. It is used inside catch blocks.
        /// </summary>
        internal static void CloseFileAndLogErrorToMemory(string message, Exception ex, [CallerFilePath] string file = "",
            [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
        {
            lock (syncLock)
            {
                try
                {
                    // Closing first makes the next entry open a file afresh instead of reusing the
                    // one that failed.
                    CloseCurrentLogFile();

                    //We need to avoid writing to a potentially broken file-based logger.
                    //Capture this error in memory so it can be flushed later (if possible).
                    var logEntry = RawLogEntry.From("Error", message, FormatException_NotLocked(ex),
                        ToFileName(file), member, line);
                    AppendToMemoryLog_NotLocked(logEntry);
                }
                catch
                {
                    //do not throw from here
                }
            }
        }

        /// <summary>
        /// Set a global exception formatter.
        /// If this function throws an exception, the exception's <code>ToString()</code> will be used.
        /// </summary>
        public static Func<Exception, string> ExceptionFormatter
        {
            get
            {
                lock (syncLock)
                    return _exceptionFormatter;
            }
            set
            {
                lock (syncLock)
                {
                    _exceptionFormatter = value;
                }
            }
        }

        private static string FormatException_NotLocked(Exception exception)
        {
            // A null exception gives null. A missing formatter, an empty or null result, or an
            // exception from the formatter all fall back to ToString().
            if (exception == null)
                return null;

            try
            {
                // The field is read directly because every caller already holds syncLock.
                var formatted = _exceptionFormatter?.Invoke(exception);
                if (!string.IsNullOrEmpty(formatted))
                    return formatted;
            }
            catch
            {
                //deliberately do not handle anything here
            }

            //Just use the standard ToString(). Let's not write a fallback formatter ourselves
            //because that would grow into a competition with the .NET framework team.
            return exception.ToString();
        }

        private static string ToFileName(string filePath)
        {
            // Keeps only the file name of the caller path, for either separator: "C:\src\A.cs" and
            // "/src/A.cs" both give "A.cs". A null or blank path is returned as is.
            if (!string.IsNullOrWhiteSpace(filePath))
            {
                var fileNameStart = filePath.LastIndexOfAny(DirectorySeparatorChars);
                if (fileNameStart != -1)
                    return filePath.Substring(fileNameStart + 1);
            }

            return filePath;
        }

        private static void OnLogFileOpened_NotLocked(string logFilePath, DateTime logFileTimestamp)
        {
            // Flushed before the entry that opened the file is written, so queued entries stay in
            // order. A failed write leaves the rest in memory, and the caller then closes the
            // file.
            FlushMemoryLogToFileLog_NotLocked();

            //Raise the event without holding up the thread.
            Task.Run(() =>
            {
                // Handlers run on the thread pool, never under syncLock. A failing handler is
                // logged through Error, which takes the lock on that thread.
                try
                {
                    LogFileOpened?.Invoke(logFilePath, logFileTimestamp);
                }
                catch (Exception e)
                {
                    // CallerMemberName inside the lambda records OnLogFileOpened_NotLocked as the
                    // member.
                    Error("Failed to raise LogFileOpened event!", e);
                }
            });
        }

        public static string DirPath
        {
            get { return LogFilesDir.DirPath; }
            set { LogFilesDir.DirPath = value; }
        }

        public static string FileNamePrefix
        {
            get { return LogFilesDir.FileNamePrefix; }
            set { LogFilesDir.FileNamePrefix = value; }
        }

        /// <summary>
        /// Maximum number of log files that will be preserved in logging directory.
        /// Old log files will be deleted on "log rolling". Default: 180 (half year).
        /// </summary>
        /// <exception cref="ArgumentOutOfRangeException">Value must be larger than zero.</exception>
        public static int MaxLogFileCount
        {
            // Setting zero or less throws ArgumentOutOfRangeException.
            get { return LogFilesDir.MaxFileCount; }
            set { LogFilesDir.MaxFileCount = value; }
        }

        public static int MaxDirSizeMB
        {
            get { return LogFilesDir.MaxDirSizeMB; }
            set { LogFilesDir.MaxDirSizeMB = value; }
        }

        public static string GetNewFileName()
        {
            return LogFilesDir.GetCurrentFileName(out var _);
        }

        /// <summary>
        /// On failure the error is already in the memory log, and the out values are null or
        /// default.
        /// </summary>
        private static bool TryAppendOrCreateLogFile_NotLocked(out CsvLogFile logFile, out string filePath,
            out DateTime timestamp)
        {
            try
            {
                var fileStream = LogFilesDir.AppendOrCreateFile(out filePath, out timestamp, out var isNewFile);
                var writer = new RfcCsvFileWriter(fileStream);
                logFile = new CsvLogFile(writer, isNewFile);
                return true;
            }
            catch (Exception ex)
            {
                CloseFileAndLogErrorToMemory("Failed to create (or reopen) log file!", ex);
                logFile = null;
                filePath = null;
                timestamp = default;
                return false;
            }
        }

        /// <summary>
        /// Compresses using zstd all the older csv log files (raw ones only), leaving the most recent one raw
        /// Compressed ones are no longer appendable via FLog
        /// </summary>
        public static bool CompressCsvFiles()
        {
            // Never throws: a failure is logged as a warning, possibly into the current log file,
            // and false is returned.
            try
            {
                Zstd.CompressFilesInDir(DirPath, true, SearchOption.TopDirectoryOnly, true, 3);
                return true;
            }
            catch (Exception ex)
            {
                Warn("Failed to compress log directory!", ex);
                return false;
            }
        }

        private static bool TryAppendToFileLog_NotLocked(in RawLogEntry logEntry)
        {
            if (currentLogFile != null)
            {
                // Days are compared on the local calendar. Only a later day closes the file; an
                // earlier one, such as after the clock is set back, keeps writing to the open
                // file.
                if (logEntry.RawTimestamp.ToLocalTime().Date > currentLogFileStartDate.ToLocalTime().Date)
                    CloseCurrentLogFile();
            }

            if (currentLogFile == null)
            {
                // While file creation is disallowed, entries go to memory instead.
                if (!AllowCreatingLogFiles)
                    return false;

                var ok = TryAppendOrCreateLogFile_NotLocked(out var logFile, out var filePath, out var timestamp);
                if (!ok)
                    return false;

                currentLogFile = logFile;
                // .Date keeps the Kind of timestamp, and the local-time comparison above depends
                // on that Kind.
                currentLogFileStartDate = timestamp.Date;
                try
                {
                    OnLogFileOpened_NotLocked(filePath, timestamp);
                }
                catch (Exception ex)
                {
                    CloseFileAndLogErrorToMemory("Failed to write to log file!", ex);
                    return false;
                }
            }

            try
            {
                currentLogFile.WriteRecord(logEntry);
                return true;
            }
            catch (Exception ex)
            {
                CloseFileAndLogErrorToMemory("Failed to write to log file!", ex);
                return false;
            }
        }

        /// <summary>Specifies if the log files are to be created.</summary>
        /// <remarks>
        /// Allow creating log files and interacting with the file system.
        /// This is TRUE by default because most applications are capable and interested in writing log files.
        /// However, sometimes it is necessary to disable this, e.g. for uninstall logic.
        /// </remarks>
        public static bool AllowCreatingLogFiles
        {
            get
            {
                lock (syncLock)
                    return _allowCreatingLogFiles;
            }
            set
            {
                lock (syncLock)
                {
                    _allowCreatingLogFiles = value;
                }
            }
        }

        public static void CloseCurrentLogFile()
        {
            lock (syncLock)
            {
                // The field is cleared before Dispose. A failing Dispose then reports through
                // CloseFileAndLogErrorToMemory, whose own close finds nothing to close, so the
                // recursion stops.
                var logFile = currentLogFile;
                currentLogFile = null;
                // Reset to MinDateTimeUtc rather than default, so the field keeps Kind Utc.
                // CurrentLogFileStartDate reports this value while no file is open.
                currentLogFileStartDate = MinDateTimeUtc;

                try
                {
                    logFile?.Dispose();
                }
                catch (Exception ex)
                {
                    CloseFileAndLogErrorToMemory("Failed to close CSV log file!", ex);
                }
            }
        }

        internal static DateTime CurrentLogFileStartDate
        {
            get
            {
                lock (syncLock)
                    return currentLogFileStartDate;
            }
        }

        private static void AppendToMemoryLog_NotLocked(in RawLogEntry logEntry)
        {
            memoryLog.Add(logEntry);
        }

        private static void FlushMemoryLogToFileLog_NotLocked()
        {
            // Needs an open currentLogFile; it is called only right after one is opened.
            while (memoryLog.Count > 0)
            {
                currentLogFile.WriteRecord(memoryLog[0]);
                memoryLog.RemoveAt(0); // only what was written: a failed write keeps the rest in memory
            }
        }

        /// <summary>
        /// Flushes the CSV data gathered in memory.
        /// </summary>
        /// <param name="writeHeaders">Specifies if the column headers are to be written into the CSV data.</param>
        /// <returns>The CSV data.</returns>
        public static string FlushMemoryLogToString(bool writeHeaders)
        {
            // Returns null when memory is empty or on failure. The memory log is cleared either
            // way, so on failure its entries are lost.
            lock (syncLock)
            {
                try
                {
                    if (memoryLog.Count == 0)
                        return null;

                    var writer = new RfcCsvStringWriter();
                    using var logFile = new CsvLogFile(writer, writeHeaders);
                    foreach (var entry in memoryLog)
                        logFile.WriteRecord(entry);

                    memoryLog.Clear();
                    return writer.ToString();
                }
                catch
                {
                    memoryLog.Clear();
                    return null;
                }
            }
        }

        /// <summary>
        /// Disables file-based log CSV entries creation while invoking <paramref name="action"/>
        /// (AFTER closing the current log file).
        /// Useful during uninstall from the host application: may need to write to the log CSV file
        /// while at the same time trying to delete the entire directory.
        /// </summary>
        /// <exception cref="ArgumentNullException"><paramref name="action"/> is null.</exception>
        public static void DisableFileLoggingWhile(Action action)
        {
            if (action == null)
                throw new ArgumentNullException(nameof(action));

            var originalAllow = AllowCreatingLogFiles;
            try
            {
                // Creation is disallowed before the file is closed, so no entry can reopen a file
                // between the two steps. Entries logged while action runs go to memory.
                AllowCreatingLogFiles = false;
                CloseCurrentLogFile();
                action();
            }
            finally
            {
                // Restores the previous value even when action throws, so nested calls keep the
                // outer setting.
                AllowCreatingLogFiles = originalAllow;
            }
        }

        /// <summary>
        /// Disables file-based log CSV entries creation while invoking <paramref name="func"/>
        /// (AFTER closing the current log file).
        /// Useful during uninstall from the host application: may need to write to the log CSV file
        /// while at the same time trying to delete the entire directory.
        /// </summary>
        /// <exception cref="ArgumentNullException"><paramref name="func"/> is null.</exception>
        public static async Task DisableFileLoggingWhileAsync(Func<Task> func)
        {
            if (func == null)
                throw new ArgumentNullException(nameof(func));

            var originalAllow = AllowCreatingLogFiles;
            try
            {
                // Same order as DisableFileLoggingWhile: disallow first, then close.
                AllowCreatingLogFiles = false;
                CloseCurrentLogFile();
                await func();
            }
            finally
            {
                // Restored when the task completes or faults. Entries logged while awaiting go to
                // memory.
                AllowCreatingLogFiles = originalAllow;
            }
        }

        /// <summary>
        /// Disables file-based log CSV entries creation while invoking <paramref name="func"/>
        /// (AFTER closing the current log file).
        /// Useful during uninstall from the host application: may need to write to the log CSV file
        /// while at the same time trying to delete the entire directory.
        /// </summary>
        /// <exception cref="ArgumentNullException"><paramref name="func"/> is null.</exception>
        public static async Task<T> DisableFileLoggingWhileAsync<T>(Func<Task<T>> func)
        {
            if (func == null)
                throw new ArgumentNullException(nameof(func));

            var originalAllow = AllowCreatingLogFiles;
            try
            {
                // Same order as above: disallow first, then close.
                AllowCreatingLogFiles = false;
                CloseCurrentLogFile();
                return await func();
            }
            finally
            {
                AllowCreatingLogFiles = originalAllow;
            }
        }

        /// <summary>
        /// Invoked for every entry while syncLock is held. Exceptions it throws are discarded.
        /// </summary>
        public static Action<RawLogEntry> Logging { get; set; }

        private static void TryInvokeLoggingCallback(in RawLogEntry logEntry)
        {
            try
            {
                Logging?.Invoke(logEntry);
            }
            catch
            {
                //Do not raise the exception from here. This code must not throw.
            }
        }
    }
}

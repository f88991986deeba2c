/*
 * Static logger: each call builds a RawLogEntry under one lock, hands it to the Logging callback,
 * then tries to append it to the daily CSV file that LogFilesDir opens. While no file can be
 * opened, entries are kept in an in-memory list. That list is written into the next file opened,
 * before the entry that opened it, or returned as CSV text by FlushMemoryLogToString. The open
 * file, its start date, the memory list and the allow flag are shared state guarded by syncLock.
 * Methods suffixed _NotLocked expect the caller to already hold that lock.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace Zennorio.FLog
{
    public static class FLog
    {
        private static Func<Exception, string> _exceptionFormatter;
        /// <summary>
        /// Null while no file is open; logging then falls back to memoryLog or opens a new file.
        /// </summary>
        private static CsvLogFile currentLogFile;
        /// <summary>
        /// UTC date of the open file, compared with each entry's date to start a new file once the
        /// UTC day changes.
        /// </summary>
        private static DateTime currentLogFileStartDate;

        /// <summary>
        /// The caller attributes fill file, member and line at compile time; SaveLog keeps only the
        /// file name, not its directory.
        /// </summary>
        public static void Debug(string message, Exception exception = null, [CallerFilePath] string file = "", [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
        {
            SaveLog(nameof(Debug), message, exception, file, member, line);
        }

        public static void Warn(string message, Exception exception = null, [CallerFilePath] string file = "", [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
        {
            SaveLog("Warning", message, exception, file, member, line);
        }

        public static void Error(string message, Exception exception = null, [CallerFilePath] string file = "", [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
        {
            SaveLog(nameof(Error), message, exception, file, member, line);
        }

        /// <summary>
        /// Exceptions from building, formatting or writing the entry never reach the caller. They
        /// close the file and leave an error entry in the memory log instead.
        /// </summary>
        private static void SaveLog(string level, string message, Exception exception, string file, string member, int line)
        {
            lock (syncLock)
            {
                try
                {
                    var logEntry = RawLogEntry.From(
                        level,
                        message,
                        FormatException_NotLocked(exception),
                        ToFileName(file),
                        member,
                        line);
                    TryInvokeLoggingCallback(in logEntry);
                    if(!TryAppendToFileLog_NotLocked(in logEntry))
                    {
                        AppendToMemoryLog_NotLocked(in logEntry);
                    }
                }
                catch(Exception e)
                {
                    CloseFileAndLogErrorToMemory("Logging failed!", e);
                }
            }
        }

        /// <summary>
        /// Monitor locks are reentrant, so this can be called from SaveLog and other paths that
        /// already hold the lock. Closing the file first means this error, and the entries after
        /// it, wait in memory until a file is opened again. A line number of -1 marks the entry as
        /// coming from the logger itself.
        /// </summary>
        internal static void CloseFileAndLogErrorToMemory(string message, Exception ex)
        {
            lock (syncLock)
            {
                try
                {
                    CloseCurrentLogFile();
                    var logEntry = RawLogEntry.From(
                        "Error",
                        message,
                        FormatException_NotLocked(ex),
                        fileName: null,
                        memberName: nameof(CloseFileAndLogErrorToMemory),
                        lineNumber: -1);
                    AppendToMemoryLog_NotLocked(in logEntry);
                }
                catch
                {
                    // It is not possible to log this error anywhere
                }
            }
        }

        public static Func<Exception, string> ExceptionFormatter
        {
            get
            {
                lock (syncLock)
                {
                    return _exceptionFormatter;
                }
            }

            set
            {
                lock (syncLock)
                {
                    _exceptionFormatter = value;
                }
            }
        }

        /// <summary>
        /// Returns null when there is no exception. Otherwise it returns the formatter's output,
        /// falling back to exception.ToString() when the formatter is unset, returns null or empty,
        /// or throws.
        /// </summary>
        private static string FormatException_NotLocked(Exception exception)
        {
            if(exception == null)
            {
                return null;
            }

            try
            {
                var formatOutput = _exceptionFormatter?.Invoke(exception);
                if(!string.IsNullOrEmpty(formatOutput))
                {
                    return formatOutput;
                }
            }
            catch
            {
                // Alas we can't log the error as this method call is in the logging procedure itself...
                // Therefore, disregard
            }
            return exception.ToString();
        }

        /// <summary>
        /// Strips the directory, e.g. "C:\src\App\Main.cs" becomes "Main.cs". Both separator kinds
        /// are checked, so Windows and Unix style paths are both trimmed. Null or blank input is
        /// returned as is.
        /// </summary>
        private static string ToFileName(string filePath)
        {
            if(!string.IsNullOrWhiteSpace(filePath))
            {
                var separatorIndex = filePath.LastIndexOfAny(DirectorySeparatorChars);
                if(separatorIndex != -1)
                {
                    return filePath.Substring(separatorIndex + 1);
                }
            }
            return filePath;
        }

        public static event Action<string, DateTime> LogFileOpened;

        /// <summary>
        /// This still runs under the lock, so the memory log lands in the new file ahead of the
        /// entry that caused the file to open, and order is kept. Event handlers run on a
        /// thread-pool task, outside the lock. A handler's exception is logged through Error, which
        /// waits for the lock like any other call.
        /// </summary>
        private static void OnLogFileOpened_NotLocked(string logFilePath, DateTime logFileTimestamp)
        {
            FlushMemoryLogToFileLog_NotLocked();
            Task.Run(() =>
            {
                try
                {
                    LogFileOpened?.Invoke(logFilePath, logFileTimestamp);
                }
                catch(Exception e)
                {
                    Error(
                        "Failed to raise LogFileOpened event!",
                        e,
                        member: nameof(OnLogFileOpened_NotLocked));
                }
            });
        }

        /// <summary>
        /// Delegates to LogFilesDir; an already open file is not closed, so a new directory takes
        /// effect the next time a file is opened.
        /// </summary>
        public static string DirPath
        {
            get
            {
                return LogFilesDir.DirPath;
            }

            set
            {
                LogFilesDir.DirPath = value;
            }
        }

        public static string FileNamePrefix
        {
            get
            {
                return LogFilesDir.FileNamePrefix;
            }

            set
            {
                LogFilesDir.FileNamePrefix = value;
            }
        }

        /// <summary>
        /// The setter throws ArgumentOutOfRangeException for zero or less, via LogFilesDir.
        /// </summary>
        public static int MaxLogFileCount
        {
            get
            {
                return LogFilesDir.MaxFileCount;
            }

            set
            {
                LogFilesDir.MaxFileCount = value;
            }
        }

        /// <summary>
        /// Opens the current UTC day's file, appending to it if it exists; a header row is written
        /// only when the file is new. A failure is recorded in the memory log and reported as false
        /// with default outputs.
        /// </summary>
        private static bool TryAppendOrCreateLogFile_NotLocked(out CsvLogFile logFile, out string filePath, out DateTime timestamp)
        {
            try
            {
                var stream = LogFilesDir.AppendOrCreateFile(out filePath, out timestamp, out var isNewFile);
                var writer = new RfcCsvFileWriter(stream);
                logFile = new CsvLogFile(writer, isNewFile);
                return true;
            }
            catch(Exception e)
            {
                CloseFileAndLogErrorToMemory("Failed to create (or reopen) log file!", e);
                logFile = null;
                filePath = null;
                timestamp = default;
                return false;
            }
        }

        /// <summary>
        /// Example: a file opened on some UTC day, followed by an entry stamped 00:00:01 UTC the
        /// next day. The file is closed and a new one, named after the new date, is opened below.
        /// Only a later date triggers this, not an earlier one.
        /// </summary>
        private static bool TryAppendToFileLog_NotLocked(in RawLogEntry logEntry)
        {
            if(currentLogFile != null && logEntry.RawTimestamp.Date > currentLogFileStartDate.Date)
            {
                // The next log entry is from the next day => close the current day's log file
                CloseCurrentLogFile();
            }

            if(currentLogFile == null)
            {
                if(!AllowCreatingLogFiles)
                {
                    // The log file has been closed and file logging is currently disallowed
                    return false;
                }

                if(!TryAppendOrCreateLogFile_NotLocked(
                    out var logFile,
                    out var logFilePath,
                    out var logFileTimestamp))
                {
                    // TryAppendOrCreateLogFile_NotLocked() logs the error to the memory log itself
                    return false;
                }
                currentLogFile = logFile;
                currentLogFileStartDate = logFileTimestamp.Date;
                try
                {
                    // Flushing the memory log into the new file can throw; the file is then closed
                    // and the entry goes to memory.
                    OnLogFileOpened_NotLocked(logFilePath, logFileTimestamp);
                }
                catch(Exception e)
                {
                    CloseFileAndLogErrorToMemory("Failed to write to log file!", e);
                    return false;
                }
            }

            try
            {
                currentLogFile.WriteRecord(logEntry);
                return true;
            }
            catch(Exception e)
            {
                CloseFileAndLogErrorToMemory("Failed to write to log file!", e);
                return false;
            }
        }

        /// <summary>
        /// When false, no new file is opened, but a file that is already open keeps receiving
        /// entries until it is closed.
        /// </summary>
        public static bool AllowCreatingLogFiles
        {
            get
            {
                lock (syncLock)
                {
                    return _allowCreatingLogFiles;
                }
            }

            set
            {
                lock (syncLock)
                {
                    _allowCreatingLogFiles = value;
                }
            }
        }

        /// <summary>
        /// The fields are cleared before Dispose. A failing Dispose that calls back into
        /// CloseFileAndLogErrorToMemory then finds no open file, and the callback ends there.
        /// </summary>
        public static void CloseCurrentLogFile()
        {
          lock (syncLock)
          {
            var logFile = currentLogFile;
            currentLogFile = null;
            currentLogFileStartDate = default;
            try
            {
              logFile?.Dispose();
            }
            catch (Exception e)
            {
              CloseFileAndLogErrorToMemory("Failed to close CSV log file!", e);
            }
          }
        }

        /// <summary>
        /// The list has no size limit; entries stay until they are flushed to a file or to a
        /// string.
        /// </summary>
        private static void AppendToMemoryLog_NotLocked(in RawLogEntry logEntry)
        {
            memoryLog.Add(logEntry);
        }

        private static void FlushMemoryLogToFileLog_NotLocked()
        {
            while (memoryLog.Count > 0)
            {
                currentLogFile.WriteRecord(memoryLog[0]);
                memoryLog.RemoveAt(0); // only what was written: a failed write keeps the rest in memory
            }
        }

        /// <summary>
        /// Returns null when the memory log is empty or on failure. Otherwise it returns CSV text
        /// for all entries, with blank ones left out, and clears the log. The string is read inside
        /// the using block because RfcCsvStringWriter.ToString returns null once disposed. On
        /// failure the log is cleared as well, so those entries are lost.
        /// </summary>
        public static string FlushMemoryLogToString(bool writeHeaders)
        {
            lock (syncLock)
            {
                try
                {
                    if(memoryLog.Count == 0)
                    {
                        return null;
                    }

                    var stringWriter = new RfcCsvStringWriter();
                    using(var logWriter = new CsvLogFile(stringWriter, writeHeaders))
                    {
                        foreach(var entry in memoryLog)
                        {
                            logWriter.WriteRecord(entry);
                        }
                        memoryLog.Clear();
                        return stringWriter.ToString();
                    }
                }
                catch
                {
                    // Allow new log messages to be added to the memory log
                    memoryLog.Clear();
                    return null;
                }
            }
        }

        /// <summary>
        /// Entries logged while the action runs go to the memory log and are flushed into the first
        /// file opened afterwards. The previous flag is restored even if the action throws.
        /// </summary>
        public static void DisableFileLoggingWhile(Action action)
        {
            // Motivation:
            // - Disable all the file operations while e.g. compressing all existing log files
            // - Abort all the log file operations in-progress, such as writing a log to the file

            if(action == null)
            {
                throw new ArgumentNullException(nameof(action));
            }

            var allowOriginal = AllowCreatingLogFiles;
            try
            {
                AllowCreatingLogFiles = false;
                CloseCurrentLogFile();
                action();
            }
            finally
            {
                AllowCreatingLogFiles = allowOriginal;
            }
        }

        /// <summary>
        /// Same sequence as DisableFileLoggingWhile; the flag is restored after the task completes
        /// or faults.
        /// </summary>
        public static async Task DisableFileLoggingWhileAsync(Func<Task> func)
        {
            // Motivation:
            // - Disable all the file operations while e.g. compressing all existing log files
            // - Abort all the log file operations in-progress, such as writing a log to the file

            if(func == null)
            {
                throw new ArgumentNullException(nameof(func));
            }

            var originalAllow = AllowCreatingLogFiles;
            try
            {
                AllowCreatingLogFiles = false;
                CloseCurrentLogFile();
                await func();
            }
            finally
            {
                AllowCreatingLogFiles = originalAllow;
            }
        }

        public static async Task<T> DisableFileLoggingWhileAsync<T>(Func<Task<T>> func)
        {
            // Motivation:
            // - Disable all the file operations while e.g. compressing all existing log files
            // - Abort all the log file operations in-progress, such as writing a log to the file

            if(func == null)
            {
                throw new ArgumentNullException(nameof(func));
            }

            var originalAllow = AllowCreatingLogFiles;
            try
            {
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
        /// Called for every entry, including blank ones the file writer skips. It runs before the
        /// file write and while the lock is held; its exceptions are ignored.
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
                // The user-defined callback should ensure it does not fail instead
            }
        }

        /// <summary>
        /// Guards all the static state in this class. Locked methods may call one another because
        /// Monitor locks are reentrant.
        /// </summary>
        private static readonly object syncLock = new object();
        private static readonly char[] DirectorySeparatorChars = new[] { '\\', '/' };
        private static bool _allowCreatingLogFiles = true;
        private static readonly List<RawLogEntry> memoryLog = new List<RawLogEntry>();
    }
}

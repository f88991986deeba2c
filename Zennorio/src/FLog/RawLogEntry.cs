/*
 * Immutable log entry that holds its fields as the strings written to a CSV row. RawTimestamp is
 * the exception: it stays a DateTime so FLog can compare dates. From builds an entry, and ToString
 * gives a one-line summary.
 */
using System;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace Zennorio.FLog
{
    public readonly struct RawLogEntry
    {
        private RawLogEntry(
            DateTime timestamp,
            string level,
            string message,
            string exception,
            string fileName,
            string memberName,
            string lineNumber)
        {
            RawTimestamp = timestamp;
            Level = level;
            Message = message;
            Exception = exception;
            FileName = fileName;
            MemberName = memberName;
            LineNumber = lineNumber;
        }

        /// <summary>
        /// The timestamp defaults to the current UTC time. The line number is stored as an
        /// invariant-culture string. The caller attributes apply only when the caller leaves those
        /// arguments out.
        /// </summary>
        public static RawLogEntry From(
            string level,
            string message,
            string exception,
            [CallerFilePath] string fileName = "",
            [CallerMemberName] string memberName = "",
            [CallerLineNumber] int lineNumber = 0,
            DateTime? timestamp = default)
        {
            return new RawLogEntry(
                timestamp ?? DateTime.UtcNow,
                level,
                message,
                exception,
                fileName,
                memberName,
                ToString(lineNumber));
        }

        /// <summary>
        /// Formatted on each access as ISO 8601 UTC with milliseconds. It throws for
        /// DateTimeKind.Unspecified, so such a timestamp is accepted by From but fails here.
        /// </summary>
        public string Timestamp => ToString(RawTimestamp);
        public string Level { get; }
        public string Message { get; }
        public string Exception { get; }
        public string FileName { get; }
        public string MemberName { get; }
        public string LineNumber { get; }
        public DateTime RawTimestamp { get; }

        /// <summary>
        /// True when both message and exception are null, empty or whitespace; CsvLogFile writes no
        /// row for such entries.
        /// </summary>
        internal bool SkipLogging
        {
            get
            {
                var hasMessage = !string.IsNullOrWhiteSpace(Message);
                var hasException = !string.IsNullOrWhiteSpace(Exception);
                return !hasMessage && !hasException;
            }
        }

        private static string ToString(DateTime dt)
        {
            if(dt.Kind == DateTimeKind.Unspecified)
            {
                throw new ArgumentException("DateTimeKind.Unspecified is not supported!");
            }
            return dt.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
        }

        private static string ToString(int value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Gives the message plus the first line of the exception text. For example, message "Save
        /// failed" with exception "System.IO.IOException: Disk full\r\n   at ..." yields "Save
        /// failed | System.IO.IOException: Disk full". Trim removes the '\r' before '\n';
        /// single-line exception text is not trimmed.
        /// </summary>
        public override string ToString()
        {
            if(SkipLogging)
            {
                return string.Empty;
            }

            var message = Message ?? string.Empty;
            if(string.IsNullOrWhiteSpace(Exception))
            {
                return message;
            }

            string exceptionTrim;
            var newLineIndex = Exception.IndexOf('\n');
            if(newLineIndex == -1)
            {
                exceptionTrim = Exception;
            }
            else
            {
                exceptionTrim = Exception.Substring(0, newLineIndex).Trim();
            }
            return $"{message} | {exceptionTrim}";
        }
    }
}

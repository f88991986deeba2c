/*
 * Holds one immutable log record. All of its fields are strings ready for a CSV row, except
 * RawTimestamp, which keeps the DateTime for date comparisons. From stamps the record with the
 * current UTC time unless a timestamp is given, and turns the line number into invariant text.
 * SkipLogging marks records with nothing to say, and ToString gives a one-line summary.
 */
using System;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace Zennorio.Log
{
    public readonly struct RawLogEntry
    {
        private RawLogEntry(DateTime timestamp, string level, string message, string exception, string fileName, string memberName, string lineNumber)
        {
            RawTimestamp = timestamp;
            Level = level;
            Message = message;
            Exception = exception;
            FileName = fileName;
            MemberName = memberName;
            LineNumber = lineNumber;
        }

        public static RawLogEntry From(string level, string message, string exception,
            [CallerFilePath] string fileName = "", [CallerMemberName] string memberName = "", [CallerLineNumber] int lineNumber = 0,
            DateTime? timestamp = null)
        {
            // DateTime.UtcNow has Kind Utc; a passed timestamp of Kind Unspecified is stored but
            // makes the Timestamp getter throw.
            return new RawLogEntry(timestamp ?? DateTime.UtcNow, level, message, exception, fileName, memberName, ToString(lineNumber));
        }

        /// <summary>
        /// Formatted again on every read rather than cached.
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
        /// If true, logging mechanism will not write this record into the log file.
        /// This flag is raised for uninformative log records, e.g. nothing but a "filename/member name/line number".
        /// </summary>
        internal bool SkipLogging
        {
            get
            {
                var hasMessage = !string.IsNullOrWhiteSpace(Message);
                var hasException = !string.IsNullOrWhiteSpace(Exception);
                // True when both message and exception are null or whitespace, e.g. a record
                // holding only caller file, member and line.
                return !hasMessage && !hasException;
            }
        }

        private static string ToString(DateTime dt)
        {
            if (dt.Kind == DateTimeKind.Unspecified)
                throw new ArgumentException($"{nameof(DateTimeKind)}.{nameof(DateTimeKind.Unspecified)} is not supported!");

            // Converted to UTC with millisecond precision and a literal Z, independent of the
            // machine's culture.
            return dt.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
        }

        private static string ToString(int value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        public override string ToString()
        {
            if (SkipLogging)
                return string.Empty;

            // A null message becomes empty, so a record with only an exception yields " | "
            // followed by the exception's first line.
            var messageHave = Message ?? string.Empty;
            if (string.IsNullOrWhiteSpace(Exception))
                return messageHave;

            var exceptionFirstLine = default(string);
            var exceptionLineFeedPosition = Exception.IndexOf('\n');
            if (exceptionLineFeedPosition == -1)
                exceptionFirstLine = Exception;
            else
                exceptionFirstLine = Exception.Substring(0, exceptionLineFeedPosition).Trim();

            return messageHave + " | " + exceptionFirstLine;
        }
    }
}

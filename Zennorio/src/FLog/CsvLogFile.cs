/*
 * Writes log entries as seven-column CSV rows through an ICsvWriter, with an optional header row
 * first. It flushes after every row, so each record reaches the writer's target at once. The
 * instance owns the writer it is given: it disposes the writer on Dispose, and also when writing
 * the header fails.
 */
using System;

using CsvHelper;

namespace Zennorio.FLog
{
    public class CsvLogFile : IDisposable
    {
        private readonly ICsvWriter writer;

        public CsvLogFile(ICsvWriter csvWriter, bool writeHeaders)
        {
            writer = csvWriter ?? throw new ArgumentNullException(nameof(csvWriter));
            // If writing the header fails, the writer is disposed here, because the caller never
            // receives an object it could dispose.
            try
            {
                if(writeHeaders)
                {
                    WriteHeaders();
                }
            }
            catch
            {
                writer.Dispose();
                throw;
            }
        }

        /// <summary>
        /// A field that contains a line feed gets the writer's line break added before and after
        /// it. For example, "a\nb" becomes "\r\na\nb\r\n" with CRLF, so the quoted text starts and
        /// ends on lines of its own. Null, empty and single-line fields pass through unchanged.
        /// </summary>
        private string AddLeadingTrailingNewlinesToMultilineField(string field)
        {
            if(string.IsNullOrEmpty(field))
            {
                return field;
            }

            var containsNewline = field.IndexOf('\n') != -1;
            return !containsNewline ? field : writer.NewLine + field + writer.NewLine;
        }

        public void Dispose()
        {
            writer.Dispose();
        }

        /// <summary>
        /// The column order here must match the field order in WriteRecord, or the headers will
        /// name the wrong columns.
        /// </summary>
        private void WriteHeaders()
        {
            writer.WriteField(nameof(RawLogEntry.Timestamp).ToLowerInvariant());
            writer.WriteField("loglevel");
            writer.WriteField(nameof(RawLogEntry.FileName).ToLowerInvariant());
            writer.WriteField("member");
            writer.WriteField(nameof(RawLogEntry.LineNumber).ToLowerInvariant());
            writer.WriteField(nameof(RawLogEntry.Message).ToLowerInvariant());
            writer.WriteField(nameof(RawLogEntry.Exception).ToLowerInvariant());
            writer.NextRecord();
            writer.FlushToDisk();
        }

        public void WriteRecord(in RawLogEntry logEntry)
        {
            // An entry with neither message nor exception text produces no row at all.
            if(logEntry.SkipLogging)
            {
                return;
            }

            writer.WriteField(logEntry.Timestamp);
            writer.WriteField(logEntry.Level);
            writer.WriteField(logEntry.FileName);
            writer.WriteField(logEntry.MemberName);
            writer.WriteField(logEntry.LineNumber);
            writer.WriteField(AddLeadingTrailingNewlinesToMultilineField(logEntry.Message));
            writer.WriteField(AddLeadingTrailingNewlinesToMultilineField(logEntry.Exception));
            writer.NextRecord();
            writer.FlushToDisk();
        }
    }
}

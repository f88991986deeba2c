/*
 * Writes log entries as CSV rows through an ICsvWriter it owns. It can first write a header row of
 * seven column names, then writes one row per entry in the same column order. It flushes after the
 * header and after every row, so each finished record reaches the writer's target at once.
 */
using System;

namespace Zennorio.Log
{
    public class CsvLogFile : IDisposable
    {
        /// <summary>
        /// Takes ownership of the writer: Dispose disposes it, and a null writer is rejected before
        /// anything is written.
        /// </summary>
        public CsvLogFile(ICsvWriter csvWriter, bool writeHeaders)
        {
            Writer = csvWriter ?? throw new ArgumentNullException(nameof(csvWriter));

            try
            {
                // If writing the header row throws, the writer is disposed before the exception is
                // rethrown, because the caller never receives an object through which it could
                // close it.
                if (writeHeaders)
                    WriteHeaders();
            }
            catch
            {
                Writer.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Null, empty and single-line text pass through unchanged. A field with a line feed gets
        /// the writer's NewLine on both sides: with "\r\n", "a\nb" becomes "\r\na\nb\r\n", so the
        /// text starts and ends on lines of its own inside the cell.
        /// </summary>
        private string AddLeadingTrailingNewlinesToMultilineField(string field)
        {
            if (string.IsNullOrEmpty(field))
                return field;

            if (field.IndexOf('\n') == -1)
                return field;

            return Writer.NewLine + field + Writer.NewLine;
        }

        public void Dispose()
        {
            Writer.Dispose();
        }

        public ICsvWriter Writer { get; }

        private void WriteHeaders()
        {
            Writer.WriteField("timestamp");
            Writer.WriteField("loglevel");
            Writer.WriteField("filename");
            Writer.WriteField("member");
            Writer.WriteField("linenumber");
            Writer.WriteField("message");
            Writer.WriteField("exception");
            Writer.NextRecord();
            Writer.FlushToDisk();
        }

        public void WriteRecord(in RawLogEntry logEntry)
        {
            // Entries with neither a message nor an exception write nothing, not even an empty
            // row.
            if (logEntry.SkipLogging)
                return;

            // This order must stay in step with the header names in WriteHeaders.
            Writer.WriteField(logEntry.Timestamp);
            Writer.WriteField(logEntry.Level);
            Writer.WriteField(logEntry.FileName);
            Writer.WriteField(logEntry.MemberName);
            Writer.WriteField(logEntry.LineNumber);

            Writer.WriteField(AddLeadingTrailingNewlinesToMultilineField(logEntry.Message));
            Writer.WriteField(AddLeadingTrailingNewlinesToMultilineField(logEntry.Exception));

            Writer.NextRecord();
            Writer.FlushToDisk();
        }
    }
}

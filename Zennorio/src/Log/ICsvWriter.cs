using System;

namespace Zennorio.Log
{
    /// <summary>
    /// Writes log lines as CSV, one record at a time. Only some implementations end the current
    /// record on FlushToDisk, so call NextRecord first when the last record must be complete.
    /// Dispose when done.
    /// </summary>
    public interface ICsvWriter : IDisposable
    {
        /// <summary>Get the desired NewLine character or character sequence for the CSV writer implementation.</summary>
        string NewLine { get; }

        /// <summary>Write a CSV field in the current record, or it as the next CSV record if no fields were written to the current yet.</summary>
        /// <param name="field">The field to write.</param>
        void WriteField(string field);

        /// <summary>Start writing a new CSV record, and terminate all previously written fields in the current CSV record (if any, empty non-csv records are not possible).</summary>
        void NextRecord();

        /// <summary>Make sure any data written to the disk has been flushed, and file handle closed, typically once the log file is closed (when closing the current, or creating a new, csv writer).<br/>
        /// NOTE: Depending on the ICsvWriter implementation used, some implementations might terminate a record automatically on a call to FlushToDisk (since it might imply a log file closing).</summary>
        void FlushToDisk();
    }
}

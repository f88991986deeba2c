/*
 * Field-by-field CSV output that CsvLogFile writes log records to.
 */
using System;

namespace Zennorio.FLog
{
    public interface ICsvWriter : IDisposable
    {
        string NewLine { get; }
        void WriteField(string field);
        void NextRecord();
        void FlushToDisk();
    }
}

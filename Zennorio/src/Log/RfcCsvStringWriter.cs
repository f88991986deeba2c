/*
 * Implements ICsvWriter into an in-memory StringWriter with the same RFC configuration as the file
 * writer. FLog uses it to turn the memory log into CSV text. FlushToDisk only flushes CsvHelper's
 * buffer, since no file is involved.
 */
using CsvHelper;
using CsvHelper.Configuration;
using System;
using System.IO;
using System.Text;

namespace Zennorio.Log
{
    public class RfcCsvStringWriter : ICsvWriter
    {
        private readonly StringWriter stringWriter;
        private readonly CsvWriter csvWriter;
        private bool isDisposed;

        public RfcCsvStringWriter()
        {
            var config = RfcCsvFileWriter.CreateRfcConfiguration();
            // Disposing the CsvWriter therefore disposes the StringWriter as well.
            config.LeaveOpen = false;

            stringWriter = new StringWriter();
            csvWriter = new CsvWriter(stringWriter, config);
        }

        private void CloseCsvWriter()
        {
            try
            {
                csvWriter.Dispose();
            }
            catch (Exception ex)
            {
                FLog.CloseFileAndLogErrorToMemory("Failed to close log CSV (string) writer!", ex);
            }
        }

        public void Dispose()
        {
            if (isDisposed)
                return;

            CloseCsvWriter();
            isDisposed = true;
        }

        /// <summary>
        /// Returns null once disposed, so callers must read the text before disposal.
        /// </summary>
        public StringBuilder? GetStringBuilder() => isDisposed ? default : stringWriter.GetStringBuilder();

        public string NewLine => csvWriter.Configuration.NewLine;

        public void WriteField(string field)
        {
            if (isDisposed)
                throw new ObjectDisposedException(null);

            csvWriter.WriteField(field);
        }

        public void NextRecord()
        {
            if (isDisposed)
                throw new ObjectDisposedException(null);

            csvWriter.NextRecord();
        }

        public void FlushToDisk()
        {
            if (isDisposed)
                throw new ObjectDisposedException(null);

            csvWriter.Flush();
        }

        /// <summary>
        /// Null after Dispose; FLog.FlushMemoryLogToString reads it before its using scope disposes
        /// the CsvLogFile and with it this writer.
        /// </summary>
        public override string? ToString() => isDisposed ? default : stringWriter.ToString();
    }
}

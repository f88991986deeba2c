/*
 * In-memory counterpart of RfcCsvFileWriter with the same CSV configuration, used by
 * FLog.FlushMemoryLogToString. The text builds up in a StringWriter. With LeaveOpen false,
 * disposing the CsvWriter also disposes the StringWriter. After that, ToString and
 * GetStringBuilder return null, so the text must be read before Dispose.
 */
using System;
using System.IO;
using System.Text;

using CsvHelper;
using CsvHelper.Configuration;

namespace Zennorio.FLog
{
    public class RfcCsvStringWriter : ICsvWriter, IDisposable
    {
        private readonly StringWriter stringWriter;
        private readonly CsvWriter csvWriter;
        private bool isDisposed;

        public RfcCsvStringWriter()
        {
            var conf = RfcCsvFileWriter.CreateRfcConfiguration();
            conf.LeaveOpen = false;
            stringWriter = new StringWriter();
            csvWriter = new CsvWriter(stringWriter, conf);
        }

        private void CloseCsvWriter()
        {
            // NOTE: CsvWriter class auto-disposes the underlying TextWriter
            try
            {
                csvWriter.Dispose();
            }
            catch (Exception e)
            {
                FLog.CloseFileAndLogErrorToMemory("Failed to close log CSV (string) writer!", e);
            }
        }

        public void Dispose()
        {
            if(isDisposed)
            {
                return;
            }
            CloseCsvWriter();
            isDisposed = true;
        }

        public StringBuilder GetStringBuilder()
        {
            if(isDisposed)
            {
                return null;
            }
            return stringWriter.GetStringBuilder();
        }

        public string NewLine { get => csvWriter.Configuration.NewLine; }

        public void WriteField(string field)
        {
            if (isDisposed)
            {
                throw new ObjectDisposedException(null);
            }
            csvWriter.WriteField(field);
        }

        public void NextRecord()
        {
            if (isDisposed)
            {
                throw new ObjectDisposedException(null);
            }
            csvWriter.NextRecord();
        }

        /// <summary>
        /// Nothing goes to disk; this only moves CsvWriter's buffered text into the StringWriter so
        /// that ToString sees every finished record.
        /// </summary>
        public void FlushToDisk()
        {
            if (isDisposed)
            {
                throw new ObjectDisposedException(null);
            }
            csvWriter.Flush();
        }

        public override string ToString()
        {
            return isDisposed ? null : stringWriter.ToString();
        }
    }
}

/*
 * Implements ICsvWriter over a FileStream with CsvHelper set up per RFC 4180: UTF-8 without BOM,
 * CRLF line ends, and a quoting rule that also quotes edge whitespace and line breaks. It takes
 * ownership of the stream, disposing it if construction fails and on Dispose. Dispose closes the
 * CsvWriter first and then flushes and closes the stream. Failures while closing go to FLog's
 * memory log instead of being thrown. After Dispose every write method throws
 * ObjectDisposedException.
 */
using CsvHelper;
using CsvHelper.Configuration;
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace Zennorio.Log
{
    public class RfcCsvFileWriter : ICsvWriter
    {
        private readonly FileStream fileStream;
        private readonly CsvWriter csvWriter;
        private bool isDisposed;

        public RfcCsvFileWriter(FileStream stream)
        {
            fileStream = stream ?? throw new ArgumentNullException(nameof(stream));
            if (!fileStream.CanWrite)
                throw new ArgumentException("File stream not writable!");

            var writer = default(TextWriter);
            try
            {
                var config = CreateRfcConfiguration();
                // leaveOpen true stops the StreamWriter from closing the file stream, so
                // CloseFileStream can still force a final flush to disk after the CSV writer is
                // gone.
                writer = new StreamWriter(fileStream, config.Encoding!, config.BufferSize, true);
                csvWriter = new CsvWriter(writer, config);
            }
            catch
            {
                // Construction failed, so nothing else will release these; cleanup errors are
                // swallowed so the original exception is the one rethrown.
                try { writer?.Dispose(); }
                catch {  }

                try { fileStream?.Dispose(); }
                catch { }

                throw;
            }
        }

        /// <summary>
        /// Returns a new configuration on each call, so RfcCsvStringWriter can change its copy
        /// without affecting this class.
        /// </summary>
        internal static CsvConfiguration CreateRfcConfiguration()
        {
            return new CsvConfiguration(CultureInfo.InvariantCulture)
            {
                Encoding = new UTF8Encoding(false), //No Byte Order Mark (BOM) - this is the safest because widest compatibility
                LeaveOpen = false,

                //https://tools.ietf.org/html/rfc4180 Based on RFC 4180, lines must end with \r\n and not \n.
                NewLine = "\r\n",

                ShouldQuote = ShouldQuoteCsvCellContent,
            };
        }

        private void CloseCsvWriter()
        {
            try
            {
                csvWriter.Dispose();
            }
            catch (Exception ex)
            {
                FLog.CloseFileAndLogErrorToMemory("Failed to close log file CSV writer!", ex);
            }
        }

        private void CloseFileStream()
        {
            try
            {
                fileStream.Flush(true);
            }
            catch (Exception ex)
            {
                FLog.CloseFileAndLogErrorToMemory("Final flush of the log file stream has filed!", ex);
            }

            try
            {
                fileStream.Dispose();
            }
            catch (Exception ex)
            {
                FLog.CloseFileAndLogErrorToMemory("Failed to close log file stream!", ex);
            }
        }

        private static bool ShouldQuoteCsvCellContent(ShouldQuoteArgs args)
        {
            // Null and empty fields are written bare, never as "".
            if (string.IsNullOrEmpty(args.Field))
                return false;

            if (CsvHelper.Configuration.ConfigurationFunctions.ShouldQuote(args))
                return true;

            // Example: " x" or "x " is quoted so the edge space stays inside quotes.
            if (char.IsWhiteSpace(args.Field[0]) || char.IsWhiteSpace(args.Field[args.Field.Length - 1]))
                return true;

            // Covers a lone carriage return or line feed, as in multiline messages and exception
            // stack traces.
            if (args.Field.IndexOf('\r') != -1 || args.Field.IndexOf('\n') != -1)
                return true;

            return false;
        }

        public void Dispose()
        {
            if (isDisposed)
                return;

            // The CSV writer is closed first so its buffered text reaches the stream before the
            // stream is flushed and closed.
            CloseCsvWriter();
            CloseFileStream();
            // Set only after both close steps, which catch their own errors; a second Dispose
            // returns at once.
            isDisposed = true;
        }

        /// <summary>
        /// "\r\n" from the configuration; CsvLogFile pads multiline fields with it.
        /// </summary>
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

            // CsvHelper's flush moves buffered text into the stream; Flush(true) then asks the OS
            // to write it through to disk.
            csvWriter.Flush();
            fileStream.Flush(true);
        }
    }
}

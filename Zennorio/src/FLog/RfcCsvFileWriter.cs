/*
 * Writes CSV to a FileStream through CsvHelper, using UTF-8 without a byte order mark and CRLF
 * record ends. Quoting is extended to fields with whitespace at either end or with line breaks.
 * The StreamWriter is opened with leaveOpen, so this class closes the file stream itself after
 * CsvWriter has flushed and closed the text writer. Errors while closing go to FLog's memory log
 * and are not thrown.
 */
using System;
using System.IO;
using System.Text;

using CsvHelper;
using CsvHelper.Configuration;

namespace Zennorio.FLog
{
    public class RfcCsvFileWriter : ICsvWriter, IDisposable
    {
        private readonly FileStream fileStream;
        private readonly CsvWriter csvWriter;
        /// <summary>
        /// Set only after both close steps have run; after that, writes throw
        /// ObjectDisposedException and Dispose does nothing.
        /// </summary>
        private bool isDisposed;

        public RfcCsvFileWriter(FileStream stream)
        {
            // A null or unwritable stream throws before the try block, so the caller still owns
            // the stream. Any later failure disposes the stream here.
            fileStream = stream ?? throw new ArgumentNullException(nameof(stream));
            if (!fileStream.CanWrite)
            {
                throw new ArgumentException("File stream not writable!");
            }

            TextWriter textWriter = null;
            try
            {
                var configuration = CreateRfcConfiguration();
                textWriter = new StreamWriter(fileStream, configuration.Encoding, configuration.BufferSize, leaveOpen: true);
                csvWriter = new CsvWriter(textWriter, configuration);
            }
            catch
            {
                try
                {
                    textWriter?.Dispose();
                }
                catch
                {
                    // N/A
                }
                try
                {
                    fileStream?.Dispose();
                }
                catch
                {
                    // N/A
                }
                throw;
            }
        }

        /// <summary>
        /// Also used by RfcCsvStringWriter, so file output and string output are formatted the same
        /// way.
        /// </summary>
        internal static CsvConfiguration CreateRfcConfiguration()
        {
            return new CsvConfiguration(System.Globalization.CultureInfo.InvariantCulture)
            {
                Encoding = new UTF8Encoding(false),
                LeaveOpen = false,
                NewLine = "\r\n",

                // RFC 4180 demands quoting only if the field contains comma, quote or linebreak:
                // https://tools.ietf.org/html/rfc4180#section-2

                // The standard CSV Helper ShouldQuote callback does not fulfill the RFC -- eg. the RFC
                // specifically demands that leading and trailing whitespace are kept insignificant[sic.] and thus should not force quoting
                // if there is such a need
                // https://tools.ietf.org/html/rfc4180#section-2

                ShouldQuote = ShouldQuoteCsvCellContent
            };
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
                FLog.CloseFileAndLogErrorToMemory("Failed to close log file CSV writer!", e);
            }
        }

        /// <summary>
        /// Flush(true) asks the OS to write buffered data through to disk before the handle closes.
        /// Each step catches its own failure, so the stream is still disposed after a failed flush.
        /// </summary>
        private void CloseFileStream()
        {
            try
            {
                fileStream.Flush(true);
            }
            catch (Exception e)
            {
                FLog.CloseFileAndLogErrorToMemory("Final flush of the log file stream has filed!", e);
            }
            try
            {
                fileStream.Dispose();
            }
            catch (Exception e)
            {
                FLog.CloseFileAndLogErrorToMemory("Failed to close log file stream!", e);
            }
        }

        /// <summary>
        /// Checks run in order. An empty field is never quoted, then the library's default rule
        /// applies. After that, whitespace at either end forces quoting, e.g. " x" or "x ", so
        /// those spaces survive reading back. Last, any CR or LF forces quoting.
        /// </summary>
        private static bool ShouldQuoteCsvCellContent(ShouldQuoteArgs args)
        {
            if(string.IsNullOrEmpty(args.Field))
            {
                return false;
            }

            if (ConfigurationFunctions.ShouldQuote(args))
            {
                return true;
            }

            var firstChar = args.Field[0];
            if (char.IsWhiteSpace(firstChar))
            {
                return true;
            }

            var lastChar = args.Field[args.Field.Length - 1];
            if (char.IsWhiteSpace(lastChar))
            {
                return true;
            }

            // Not the most efficient implementation, should use Span<char> instead, but for our purposes
            // it is alright
            var hasCarriageReturn = args.Field.IndexOf('\r') != -1;
            if (hasCarriageReturn)
            {
                return true;
            }

            var hasLineFeed = args.Field.IndexOf('\n') != -1;
            if(hasLineFeed)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// The CsvWriter is closed first so its buffered text is pushed into the still-open file
        /// stream; closing the stream first would lose that text.
        /// </summary>
        public void Dispose()
        {
            if(isDisposed)
            {
                return;
            }
            CloseCsvWriter();
            CloseFileStream();
            isDisposed = true;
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

        public void FlushToDisk()
        {
            if (isDisposed)
            {
                throw new ObjectDisposedException(null);
            }
            // Flush moves CsvHelper's buffered text through the StreamWriter into the file stream,
            // and Flush(true) writes it through to disk. CsvLogFile calls this after every record.
            csvWriter.Flush();
            fileStream.Flush(true);
        }
    }
}

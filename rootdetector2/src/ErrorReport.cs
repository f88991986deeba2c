/*
 * Collects files and in-memory text under unique archive paths, writes them into a ZIP archive,
 * and uploads a finished report file to an error report web service. AddFile and AddTextFile
 * validate and normalize each archive path, then store an Attachment in a private list that Files
 * exposes read-only. Save walks that list in insertion order and streams each attachment into its
 * own entry. SendAsync is static and needs no instance: it posts an existing file as multipart
 * form data, optionally reporting upload percentages through ProgressableStreamContent and
 * ToProgress.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Unidecode.NET;
using Zennorio.ErrorReport;

namespace rootdetector2
{
    public class ErrorReport : ErrorReportBuilder
    {
        /// <summary>
        /// Only the Add methods append here, and insertion order becomes the entry order in the
        /// saved archive.
        /// </summary>
        private readonly List<Attachment> files;

        public ErrorReport()
        {
            files = new List<Attachment>();
            // Wraps the same list rather than a copy, so later additions show through Files at
            // once.
            Files = new ReadOnlyCollection<Attachment>(files);
        }

        public ReadOnlyCollection<Attachment> Files { get; }

        /// <summary>
        /// Uses the file's own name, without its directory, as the path inside the archive.
        /// </summary>
        public void AddFile(string filePath)
            => AddFile(filePath, Path.GetFileName(filePath));

        /// <summary>
        /// All checks run before anything is stored, so a failed call leaves the list unchanged.
        /// The native path is resolved to a full path now, so a later change of the current
        /// directory does not change which file Save reads.
        /// </summary>
        public void AddFile(string nativeFilePath, string zipFilePath)
        {
            if (!File.Exists(nativeFilePath))
            {
                throw new FileNotFoundException();
            }

            if (string.IsNullOrWhiteSpace(zipFilePath))
            {
                throw new ArgumentException("Invalid ZIP path!");
            }

            if (IsZipPathInUse(zipFilePath))
            {
                throw new ArgumentException("ZIP path already in use!");
            }

            var attachment = new Attachment(Path.GetFullPath(nativeFilePath), zipFilePath);
            files.Add(attachment);
        }

        public void AddTextFile(string zipFilePath, string content)
        {
            if (string.IsNullOrWhiteSpace(zipFilePath))
            {
                throw new ArgumentException("Invalid ZIP path!");
            }

            if (IsZipPathInUse(zipFilePath))
            {
                throw new ArgumentException("ZIP path already in use!");
            }

            var attachment = Attachment.FromTextContent(zipFilePath, content);
            files.Add(attachment);
        }

        /// <summary>
        /// Compares against the normalized form that Attachment stores: the candidate is
        /// transliterated by Unidecode and trimmed, and case is ignored, so "Log.txt " and
        /// "log.txt" count as the same path.
        /// </summary>
        private bool IsZipPathInUse(string zipPath)
        {
            foreach (var file in files)
            {
                if (string.Equals(file.ZipFilePath, zipPath?.Unidecode()?.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        public override void SaveToFile(string filePath) => Save(filePath);

        public void Save(string destinationFilePath)
        {
            // FileMode.Create replaces any existing file. The archive is disposed before the
            // stream, which lets it write its central directory before the file closes.
            using (var fileStream = new FileStream(destinationFilePath, FileMode.Create, FileAccess.Write, FileShare.Read))
            using (var zipArchive = new ZipArchive(fileStream, ZipArchiveMode.Create))
            {
                foreach (var attachment in Files)
                {
                    if (attachment.NativeFilePath == null)
                    {
                        SaveTextFile(zipArchive, attachment);
                    }
                    else
                    {
                        SaveFile(zipArchive, attachment);
                    }
                }
            }
        }

        /// <summary>
        /// Any exception is swallowed, so the remaining attachments are still written.
        /// </summary>
        private void SaveTextFile(ZipArchive zipArchive, Attachment attachment)
        {
            try
            {
                var zipEntry = zipArchive.CreateEntry(attachment.ZipFilePath);
                // Disposing the writer flushes the text and closes the entry; the writer's default
                // encoding is UTF-8 without a byte order mark.
                using (var sw = new StreamWriter(zipEntry.Open()))
                {
                    sw.Write(attachment.TextContent);
                }
            }
            catch
            {
            }
        }

        private static void SaveFile(ZipArchive zipArchive, Attachment attachment)
        {
            try
            {
                // Checked again because the file may be gone since AddFile; it is tested before
                // CreateEntry, so no empty entry is left behind.
                if (!File.Exists(attachment.NativeFilePath))
                {
                    return;
                }

                var zipEntry = zipArchive.CreateEntry(attachment.ZipFilePath);
                using (var fileStream = new FileStream(attachment.NativeFilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (var targetStream = zipEntry.Open())
                {
                    fileStream.CopyTo(targetStream);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Converts the given parameters to a valid filename (that starts with
        /// the current UTC date), ending in .zip.
        /// </summary>
        /// <param name="contentType">
        /// Identifies the content of the report, for example it can be
        /// "Crash", "Support", "Feedback", "SystemInformation", etc.
        /// </param>
        /// <param name="appName">The name of the application.</param>
        /// <param name="appVersion">The version of the application.</param>
        /// <param name="platform">
        /// The plattform, for example "x64" or "x86" etc.
        /// </param>
        /// <remarks>
        /// This is a suggestion for a file name — you don't have to use the
        /// function.
        ///
        /// Example: 2018-01-28T15-35-12Z_SystemInformation_AppName_v1.2.3_x64.zip
        /// </remarks>
        public static string ToFileName(string contentType, string appName, Version appVersion, string platform)
        {
            // The K specifier gives "Z" for a UTC time, and hyphens stand in for colons, which
            // Windows file names cannot contain.
            string utcDate = DateTime.UtcNow.ToString("yyyy-MM-ddTHH-mm-ssK", CultureInfo.InvariantCulture);
            return $"{utcDate}_{contentType}_{appName}_v{appVersion}_{platform}.zip";
        }

        /// <summary>
        /// Throws before any connection if the source is missing. A null or empty fileName falls
        /// back to the source's file name, transliterated and trimmed like archive paths.
        /// </summary>
        public static async Task SendAsync(string sourceFilePath, CancellationToken cancellationToken, string fileName = null, IProgress<int> progress = null)
        {
            if (!File.Exists(sourceFilePath))
            {
                throw new FileNotFoundException();
            }

            if (string.IsNullOrEmpty(fileName))
            {
                fileName = Path.GetFileName(sourceFilePath)?.Unidecode()?.Trim();
            }

            using (var fileStream = new FileStream(sourceFilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var client = new HttpClient())
            using (var formDataContent = new MultipartFormDataContent())
            {
                // Caps the request at one minute; the cancellation token can end it sooner.
                client.Timeout = TimeSpan.FromMinutes(1);

                HttpContent streamContent = new StreamContent(fileStream);

                if (progress != null)
                {
                    // The form ends up holding only the wrapper, and disposing the form disposes
                    // it, which in turn disposes the inner stream content.
                    streamContent = new ProgressableStreamContent(streamContent, (sent, total) => progress.Report(ToProgress(sent, total)));
                }

                // Sent as form field "file", with fileName in the part's Content-Disposition
                // header.
                formDataContent.Add(streamContent, "file", fileName);

                using (var response = await client.PostAsync("https://service.zennorio.com/error-report/v1/upload", formDataContent, cancellationToken))
                {
                    // Only status 200 counts as success; any other code, other 2xx codes included,
                    // raises a WebException with the response body and status name.
                    if (response.StatusCode != HttpStatusCode.OK)
                    {
                        string text = await response.Content.ReadAsStringAsync();
                        throw new WebException(string.Format("Error report service did not respond with OK: \"{0}\" ({1}.{2})", text, nameof(HttpStatusCode), response.StatusCode));
                    }
                }
            }
        }

        private static int ToProgress(long sent, long total)
        {
            // Percentage rounded and clamped to 0..100; for example, 1023 of 2048 bytes gives
            // 49.95, which rounds to 50. The multiplication is done in long, so large byte counts
            // do not overflow int.
            int progress = (int)Math.Round((double)(sent * 100L) / total);
            return Math.Max(0, Math.Min(100, progress));
        }

        /// <summary>
        /// One archive entry: a file on disk read at save time, or text held in memory, never both.
        /// </summary>
        public struct Attachment
        {
            internal Attachment(string nativeFilePath, string zipFilePath, string textContent = null)
            {
                if (textContent != null && nativeFilePath != null)
                {
                    throw new ArgumentException("Either the (native) file path, or the text content must be null!");
                }

                // Normalizes before validating, so a path that becomes blank after transliteration
                // is rejected; this stored form is what IsZipPathInUse compares against.
                zipFilePath = zipFilePath?.Unidecode()?.Trim();
                if ((nativeFilePath != null && string.IsNullOrWhiteSpace(nativeFilePath)) || string.IsNullOrWhiteSpace(zipFilePath))
                {
                    throw new ArgumentException("Invalid path!");
                }

                NativeFilePath = nativeFilePath;
                ZipFilePath = zipFilePath;
                TextContent = textContent;
            }

            internal static Attachment FromTextContent(string zipFilePath, string content)
            {
                // Rejecting null lets a text attachment be told apart by its null NativeFilePath
                // alone; empty text is allowed and gives an empty entry.
                if (content == null)
                {
                    throw new ArgumentNullException(nameof(content));
                }

                return new Attachment(null, zipFilePath, content);
            }

            public string NativeFilePath { get; }

            public string ZipFilePath { get; }

            public string TextContent { get; }
        }

        /// <summary>
        /// Copies another HttpContent to the request stream in chunks, calling back with the bytes
        /// sent so far and the total length.
        /// </summary>
        internal class ProgressableStreamContent : HttpContent
        {
            private const int DefaultBufferSize = 20 * 1024;

            private readonly HttpContent content;
            private readonly int bufferSize;
            private readonly Action<long, long> progress;

            public ProgressableStreamContent(HttpContent content, Action<long, long> progress)
                : this(content, DefaultBufferSize, progress)
            {
            }

            public ProgressableStreamContent(HttpContent _content, int bufferSize, Action<long, long> _progress)
            {
                if (bufferSize <= 0)
                {
                    throw new ArgumentOutOfRangeException(nameof(bufferSize));
                }

                this.content = _content ?? throw new ArgumentNullException(nameof(_content));
                this.bufferSize = bufferSize;
                this.progress = _progress ?? throw new ArgumentNullException(nameof(_progress));

                // Copies the wrapped content's headers as they stand now, so the wrapper is sent
                // with the same content headers.
                foreach (var h in content.Headers)
                {
                    this.Headers.Add(h.Key, h.Value);
                }
            }

            protected override Task SerializeToStreamAsync(Stream stream, TransportContext context)
            {
                return Task.Run(async () =>
                {
                    var buffer = new byte[this.bufferSize];
                    TryComputeLength(out var size);
                    var uploaded = 0L;

                    using (var input = await this.content.ReadAsStreamAsync())
                    {
                        while (true)
                        {
                            var length = input.Read(buffer, 0, buffer.Length);
                            if (length <= 0)
                            {
                                break;
                            }

                            uploaded += length;
                            // Reported after a chunk is read but before it is written; with the 20
                            // KiB default buffer, a 50 KiB body reports 20, 40 and 50 KiB.
                            this.progress(uploaded, size);

                            stream.Write(buffer, 0, length);
                            stream.Flush();
                        }
                    }

                    stream.Flush();
                });
            }

            protected override bool TryComputeLength(out long length)
            {
                // Always claims a length: the wrapped Content-Length, or 0 when that is unknown,
                // which then becomes the total in progress reports.
                length = this.content.Headers.ContentLength.GetValueOrDefault();
                return true;
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing)
                {
                    // The wrapper owns the wrapped content and disposes it along with itself.
                    this.content.Dispose();
                }

                base.Dispose(disposing);
            }
        }
    }
}

/*
 * Uploads one file as the multipart form field "file" in an HTTP POST to the error report upload
 * URL, which is passed through ZennorioUtils.ResolveServerUrl. Any status other than 200 OK
 * becomes a WebException carrying the response body. When a progress sink is given, the file
 * content is wrapped in ProgressableStreamContent, which copies it in chunks and reports the
 * running byte count.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Unidecode.NET;

namespace Zennorio.ErrorReport
{
    public static class ErrorReportSender
    {
        private const string URL_HOST = "service.example";
        private const string URL_HTTPS = "https://" + URL_HOST + "/error-report/v1/upload";
        private const string URL_HTTP = "http://" + URL_HOST + "/error-report/v1/upload";

        public static async Task SendAsync(
            string sourceFilePath,
            System.Threading.CancellationToken cancellationToken,
            string fileName = null,
            IProgress<UploadProgressInfo> progress = null)
        {
            if (File.Exists(sourceFilePath) == false)
            {
                throw new FileNotFoundException();
            }

            if (string.IsNullOrEmpty(fileName))
            {
                // Without an explicit name, the file's own name is transliterated to ASCII by
                // Unidecode and trimmed, for example a name with accented letters becomes its
                // plain-letter form.
                fileName = Path.GetFileName(sourceFilePath)?.Unidecode()?.Trim();
            }

            using (var fileStream = new FileStream(
                sourceFilePath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read))
            using (var client = new HttpClient())
            using (var form = new MultipartFormDataContent())
            {
                // One minute covers the whole request. A timeout surfaces as TaskCanceledException
                // while the caller's token stays uncancelled.
                client.Timeout = TimeSpan.FromMinutes(1);

                HttpContent content = new StreamContent(fileStream);

                if (progress != null)
                {
                    content = new ProgressableStreamContent(
                        content,
                        (sent, total) => progress.Report(new UploadProgressInfo(sent, total)));
                }
                form.Add(content, "file", fileName);

                using (HttpResponseMessage response = await client.PostAsync(
                    Zennorio.Utils.ZennorioUtils.ResolveServerUrl(URL_HTTPS),
                    form,
                    cancellationToken))
                {
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        return;
                    }
                    else
                    {
                        // The body text is read before throwing so the server's error message
                        // appears in the exception text.
                        string responseText = await response.Content.ReadAsStringAsync();

                        throw new WebException(
                            $"Error report service did not respond with OK: \"{responseText}\" ({nameof(HttpStatusCode)}.{response.StatusCode})");
                    }
                }
            }
        }

        public static Task SendAsync(
            string sourceFilePath,
            System.Threading.CancellationToken cancellationToken,
            IProgress<int> progress,
            string fileName = null)
        {
            return SendAsync(
                sourceFilePath,
                cancellationToken,
                fileName,
                ProgressConverter.From(progress)
                );
        }

        /// <summary>
        /// Wraps other content and streams it in fixed-size chunks, calling progress with the bytes
        /// written so far and the total length after each chunk.
        /// </summary>
        private class ProgressableStreamContent : HttpContent
        {
            private const int DefaultBufferSize = 20 * 1024;

            private readonly HttpContent content;
            private readonly int bufferSize;
            private readonly Action<long, long> progress;

            public ProgressableStreamContent(HttpContent content, Action<long, long> progress)
                 : this(content, ProgressableStreamContent.DefaultBufferSize, progress)
            { }

            public ProgressableStreamContent(
                HttpContent _content,
                int bufferSize,
                Action<long, long> _progress)
            {
                if (bufferSize <= 0) throw new ArgumentOutOfRangeException(nameof(bufferSize));

                this.content = _content ?? throw new ArgumentNullException(nameof(_content));
                this.bufferSize = bufferSize;
                this.progress = _progress ?? throw new ArgumentNullException(nameof(_progress));

                // Copies the inner content's headers as they are at construction, so the wrapper
                // presents the same content headers.
                foreach (var kvp in this.content.Headers)
                {
                    Headers.Add(kvp.Key, kvp.Value);
                }
            }

            protected override Task SerializeToStreamAsync(
                Stream stream,
                TransportContext context)
            {
                // Reads a chunk, reports, writes and flushes until the inner stream is exhausted.
                // For a 50,000-byte file and 20,480-byte buffers, progress reports 20,480, 40,960
                // and 50,000 against a total of 50,000.
                return Task.Run(async () =>
                {
                    var buffer = new byte[this.bufferSize];
                    this.TryComputeLength(out var size);
                    long bytesUploaded = 0;

                    using (var input = await this.content.ReadAsStreamAsync())
                    {
                        while (true)
                        {
                            int length = input.Read(buffer, 0, buffer.Length);
                            if (length <= 0) break;

                            bytesUploaded += length;

                            progress(bytesUploaded, size);

                            stream.Write(buffer, 0, length);
                            stream.Flush();
                        }
                    }

                    stream.Flush();
                });
            }

            /// <summary>
            /// Always claims a known length and returns 0 when the inner content gives no
            /// Content-Length. Progress then gets a total of 0.
            /// </summary>
            protected override bool TryComputeLength(out long length)
            {
                // ContentLength may be null
                length = this.content.Headers.ContentLength.GetValueOrDefault();
                return true;
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing)
                {
                    // Disposing the wrapper also disposes the inner content it owns.
                    this.content.Dispose();
                }

                base.Dispose(disposing);
            }
        }
    }
}

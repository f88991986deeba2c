/*
 * Keeps a directory of saved error report files within a count limit, uploads them and deletes
 * each file once its upload succeeds. TrySave writes a report and TrySaveAndSendAsync runs TrySave
 * and then the private TrySendAsync on the thread pool. BeginSendUnsentReports later sends
 * leftover files in small batches. All sending paths share the static isSendingOneOrMoreFiles flag
 * under isSendingLock, so at most one send or batch runs at a time. A caller that finds the flag
 * set gets a failed result with a null exception, and its file stays in the directory for a later
 * batch.
 */
using Zennorio.Utils;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Zennorio.ErrorReport
{
    public static class ErrorReportDirectory
    {
        /// <summary>
        /// Guards every read and write of isSendingOneOrMoreFiles, so checking and setting the flag
        /// happen as one step across threads.
        /// </summary>
        private static readonly object isSendingLock = new object();

        /// <summary>
        /// True while a single send or a background batch owns the right to upload; whoever set it
        /// clears it in a finally block.
        /// </summary>
        private static bool isSendingOneOrMoreFiles = false;

        /// <summary>
        /// Try to delete file
        /// </summary>
        /// <param name="filePath">File path which file will be deleted</param>
        /// <returns>Returns true if file does not exist any more after this function</returns>
        public static bool TryDeleteFile(string filePath)
        {
            try
            {
                // A missing file counts as success, so a null path also returns true here, because
                // File.Exists(null) is false.
                if (File.Exists(filePath) == false)
                {
                    return true;
                }

                // File.Delete throws on a read-only file, so the attribute is cleared first. If
                // clearing fails, the error is only logged and the delete below still runs.
                RemoveReadOnlyAttribute(filePath);
                File.Delete(filePath);

                return true;
            }
            catch (Exception ex)
            {
                ZennorioUtils.RaiseSilentErrorLog("Failed to delete file: " + filePath, ex);
                return false;
            }
        }

        /// <summary>
        /// Removes only the ReadOnly bit and keeps the file's other attributes. Failures are logged
        /// and swallowed, never thrown to the caller.
        /// </summary>
        private static void RemoveReadOnlyAttribute(string filePath)
        {
            try
            {
                if (File.Exists(filePath) == false)
                {
                    return;
                }

                var attributes = File.GetAttributes(filePath);

                if ((attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                {
                    File.SetAttributes(
                        filePath,
                        attributes & (~FileAttributes.ReadOnly));
                }
            }
            catch (Exception ex)
            {
                ZennorioUtils.RaiseSilentErrorLog("Failed to remove read-only attribute from file: " + filePath, ex);
            }
        }

        /// <summary>
        /// Creates the directory if needed and makes room before a new file is written. Files are
        /// taken in ordinal, case-insensitive name order and removed from the front until fewer
        /// than 10 remain. For example, 12 files lead to deleting the first 3, which leaves 9, and
        /// the new report brings it to 10.
        /// </summary>
        private static void EnforceDirectoryQuota(string directoryPath)
        {
            Directory.CreateDirectory(directoryPath);

            var files = Directory
                .GetFiles(directoryPath, "*", SearchOption.TopDirectoryOnly).ToList();

            // Keep sorting stable when multiple files were created in the same second:
            files.Sort(StringComparer.OrdinalIgnoreCase);

            // The count comes from the in-memory list, so an entry leaves the list even when
            // TryDeleteFile fails to delete that file.
            while (files.Count >= 10)
            {
                var oldestFile = files[0];
                files.RemoveAt(0);
                TryDeleteFile(oldestFile);
            }
        }

        /// <summary>
        /// Returns false with a null exception for a null builder or a blank directory path. An
        /// exception from the quota step or from SaveToFile is returned through the exception
        /// parameter instead of being thrown.
        /// </summary>
        public static bool TrySave(
            ErrorReportBuilder errorReportBuilder,
            string directoryPath,
            out string filePath,
            out Exception exception)
        {
            filePath = null;
            exception = null;
            try
            {
                if (errorReportBuilder == null)
                {
                    return false;
                }

                if (string.IsNullOrWhiteSpace(directoryPath))
                {
                    return false;
                }

                EnforceDirectoryQuota(directoryPath);

                filePath = Path.Combine(
                    directoryPath,
                    errorReportBuilder.ExpectedFileName);

                errorReportBuilder.SaveToFile(filePath);
                return true;
            }
            catch (Exception ex)
            {
                exception = ex;
                // Removes a partly written file if SaveToFile threw. If the failure came before
                // filePath was set, the call gets null and does nothing.
                TryDeleteFile(filePath);
                filePath = null;
                return false;
            }
        }

        public static Task<Tuple<bool, Exception>> TrySaveAndSendAsync(
            ErrorReportBuilder errorReportBuilder,
            string directoryPath)
        {
            return TrySaveAndSendAsync(
                errorReportBuilder,
                directoryPath,
                CancellationToken.None
                );
        }

        public static Task<Tuple<bool, Exception>> TrySaveAndSendAsync(
            ErrorReportBuilder errorReportBuilder,
            string directoryPath,
            System.Threading.CancellationToken cancellationToken,
            IProgress<UploadProgressInfo> progress = null)
        {
            // The whole save-and-send runs on the thread pool, so the file I/O in TrySave does not
            // run on the caller's thread.
            return Task.Run(async () =>
            {
                if (TrySave(errorReportBuilder, directoryPath, out string filePath, out Exception exception) == false)
                {
                    return Tuple.Create(false, exception);
                }

                // Takes the shared sending flag. If another send or batch is running, this returns
                // (false, null) and leaves the saved file for BeginSendUnsentReports.
                return await TrySendAsync(filePath, cancellationToken, progress, false);
            });
        }

        public static Task<Tuple<bool, Exception>> TrySaveAndSendAsync(
            ErrorReportBuilder errorReportBuilder,
            string directoryPath,
            System.Threading.CancellationToken cancellationToken,
            IProgress<int> progress)
        {
            return TrySaveAndSendAsync(
                errorReportBuilder,
                directoryPath,
                cancellationToken,
                ProgressConverter.From(progress));
        }

        public static Task<Tuple<bool, Exception>> TrySendAsync(
            string filePath,
            System.Threading.CancellationToken cancellationToken,
            IProgress<UploadProgressInfo> progress = null)
        {
            return TrySendAsync(
                filePath,
                cancellationToken,
                progress,
                allowConcurrentSending: false
                );
        }

        public static Task<Tuple<bool, Exception>> TrySendAsync(
            string filePath,
            System.Threading.CancellationToken cancellationToken,
            IProgress<int> progress)
        {
            return TrySendAsync(filePath, cancellationToken, ProgressConverter.From(progress));
        }

        /// <summary>
        /// Item1 is true only when the upload finished and the file was then deleted. With
        /// allowConcurrentSending true the flag is not touched, because the batch loop already
        /// holds it.
        /// </summary>
        private static async Task<Tuple<bool, Exception>> TrySendAsync(
            string filePath,
            System.Threading.CancellationToken token,
            IProgress<UploadProgressInfo> progress,
            bool allowConcurrentSending)
        {
            // Records whether this call set the flag. The early return below also runs the finally
            // block, and without this variable a rejected caller would clear a flag that another
            // send owns.
            bool hasAcquiredSendingFlag = false;
            try
            {
                if (allowConcurrentSending == false)
                {
                    lock (isSendingLock)
                    {
                        if (isSendingOneOrMoreFiles)
                        {
                            return Tuple.Create(false, (Exception)null);
                        }

                        isSendingOneOrMoreFiles = true;
                        hasAcquiredSendingFlag = true;
                    }
                }

                await ErrorReportSender.SendAsync(filePath, token, progress: progress);
                var isSuccessfullyDeleted = TryDeleteFile(filePath);
                return Tuple.Create(isSuccessfullyDeleted, (Exception)null);
            }
            catch (Exception ex)
            {
                // Only a TaskCanceledException seen while the caller's token is cancelled counts
                // as a quiet cancel with a null exception. An HttpClient timeout also throws
                // TaskCanceledException, but the token is not cancelled then, so that exception is
                // returned.
                bool wasCanceled =
                    ex is TaskCanceledException &&
                    token.IsCancellationRequested;

                return Tuple.Create(false, wasCanceled ? null : ex);
            }
            finally
            {
                if (allowConcurrentSending == false && hasAcquiredSendingFlag)
                {
                    lock (isSendingLock)
                    {
                        isSendingOneOrMoreFiles = false;
                    }
                }
            }
        }

        /// <summary>
        /// Just starts async background process. Files are sent one at a time
        /// to prevent multiple threads and parallel TCP connections.
        /// </summary>
        public static void BeginSendUnsentReports(string directoryPath)
        {
            try
            {
                if (Directory.Exists(directoryPath) == false)
                {
                    return;
                }

                /* intentionally do not wait */
                _ = Task.Run(async () =>
                {
                    // Takes the flag for the whole batch, or exits at once if any send or batch
                    // already holds it.
                    lock (isSendingLock)
                    {
                        if (isSendingOneOrMoreFiles)
                        {
                            return;
                        }

                        isSendingOneOrMoreFiles = true;
                    }

                    try
                    {
                        var filePaths = Directory
                            .GetFiles(directoryPath, "*", SearchOption.TopDirectoryOnly);

                        // Keep sorting stable when multiple files were created in the same millisecond:
                        Array.Sort(filePaths, StringComparer.OrdinalIgnoreCase);

                        // Sends at most 3 files per call, in name order. Each success deletes its
                        // file, so the next call starts with the files that remain.
                        int sendCount = Math.Min(
                            3,
                            filePaths.Length);

                        for (int i = 0; i < sendCount; i++)
                        {
                            string filePath = filePaths[i];

                            // Passes allowConcurrentSending true because this task already set the
                            // flag. Otherwise TrySendAsync would find the flag set and reject
                            // every file.
                            var result = await TrySendAsync(
                                filePath,
                                CancellationToken.None,
                                null,
                                allowConcurrentSending: true);

                            // Current design intentionally stops a batch on the first failed send.
                            // A later batch will try again.
                            if (result.Item1 == false)
                            {
                                break;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        ZennorioUtils.RaiseSilentErrorLog("Failed to send unsent error reports!", ex);
                    }
                    finally
                    {
                        lock (isSendingLock)
                        {
                            isSendingOneOrMoreFiles = false;
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                ZennorioUtils.RaiseSilentErrorLog("Failed to begin sending unsent error reports!", ex);
            }

        }
    }
}

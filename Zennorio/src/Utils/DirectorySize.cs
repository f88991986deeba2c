using System;
using System.IO;
using System.Linq;
using System.Threading;

namespace Zennorio.Utils
{
    public static class DirectorySize
    {
        /// <summary>
        /// Deletes the oldest files of <paramref name="dirPath"/> (by last write time) until the files
        /// together take at most <paramref name="maxSizeMB"/> megabytes.
        /// </summary>
        /// <returns>The size of the remaining files in bytes.</returns>
        public static long EnforceQuota(string dirPath, int maxSizeMB, bool recursive, CancellationToken cancellationToken = default)
        {
            if (Directory.Exists(dirPath) == false)
            {
                return 0;
            }

            // Long arithmetic avoids overflow; 100 MB gives 104,857,600 bytes.
            long maxSizeBytes = maxSizeMB * 1024L * 1024L;
            // Every file counts, not only logs, and subdirectories are included when recursive.
            var files = new DirectoryInfo(dirPath)
                .GetFiles("*", recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly)
                .OrderBy(f => f.LastWriteTimeUtc)
                .ToList();

            // Lengths are read once here, so growth after listing is not seen.
            long totalBytes = files.Sum(f => f.Length);
            // Being one byte over deletes the oldest file. The loop also ends once the list is
            // empty.
            while (totalBytes > maxSizeBytes && files.Count > 0)
            {
                // Cancellation is checked between deletions; files already deleted stay deleted.
                cancellationToken.ThrowIfCancellationRequested();

                var oldest = files[0];
                files.RemoveAt(0);
                // If Delete throws, the exception propagates and the remaining files are left in
                // place.
                totalBytes -= oldest.Length;
                oldest.Delete();
            }

            return totalBytes;
        }
    }
}

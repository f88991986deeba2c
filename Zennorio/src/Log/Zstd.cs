using System;
using System.IO;
using ZstdSharp;

namespace Zennorio.Log
{
    /// <summary>Can compress log files and directories with Zstandard (zStd) compression for significant size reduction.</summary>
    public static class Zstd
    {
        /// <summary>Scans a given directory for all log files and compresses them to zStd format with the same name and the .zst extension appended.<br/>
        /// NOTE: Any pre-existing .zst file with the same name will be overwritten, data can be lost!<br/>
        /// NOTE: Any uncompressed .csv source file will be removed once compressed unless `deleteSourceFilesOnceCompressed` is set to false.<br/>
        /// NOTE: Depending on source log file sizes, individual compression of each file can be time consuming, prefer calling this method outside of normal operations.</summary>
        /// <param name="dirPath">The directory to scan and compress all log files in. The originals will be removed once compressed.</param>
        /// <param name="skipFileNamesWithCurrentDayTimestamp">If set to true will skip any source .csv files timestamped with the current calendar day date (since they might be in use).</param>
        /// <param name="dirSearchOption">Use this to set whether to search the given directory recursively or not. Default is no recursion (subdirs are not included).</param>
        /// <param name="deleteSourceFilesOnceCompressed">If set to false will keep the source .csv file once the .zst was created, as opposed to removing the original file by default.</param>
        /// <param name="compressionLevel">Compression efficiency, 1 (low) to 22 (high), default 3, set to 0 to use default!</param>
        public static void CompressFilesInDir(string dirPath, bool skipFileNamesWithCurrentDayTimestamp, SearchOption dirSearchOption = SearchOption.TopDirectoryOnly, bool deleteSourceFilesOnceCompressed = true, int compressionLevel = 3)
        {
            // When this stays null, no file is skipped.
            Func<string, bool> skipFileNameAndExt = null;

            if (skipFileNamesWithCurrentDayTimestamp)
            {
                // Both today's date and the date of the file FLog is writing are skipped. Around
                // midnight these can differ.
                string timestampToday = LogFilesDir.GetCurrentFileNameTimestamp();
                // This throws ArgumentException if CurrentLogFileStartDate has Kind Unspecified.
                string timestampFLogCurrent = LogFilesDir.ToFileNameTimestamp(FLog.CurrentLogFileStartDate);
                // A timestamp may appear anywhere in the name, ignoring case.
                skipFileNameAndExt = fileNameAndExt =>
                               ContainsText(fileNameAndExt, timestampToday) ||
                               ContainsText(fileNameAndExt, timestampFLogCurrent);
            }

            CompressFilesInDir(dirPath, dirSearchOption, deleteSourceFilesOnceCompressed, compressionLevel, skipFileNameAndExt);
        }

        /// <summary>Scans a given directory for all log files and compresses them to zStd format with the same name and the .zst extension appended.<br/>
        /// NOTE: Any pre-existing .zst file with the same name will be overwritten, data can be lost!<br/>
        /// NOTE: Any uncompressed .csv source file will be removed once compressed unless `deleteSourceFilesOnceCompressed` is set to false.<br/>
        /// NOTE: Depending on source log file sizes, individual compression of each file can be time consuming, prefer calling this method outside of normal operations.</summary>
        /// <param name="dirPath">The directory to scan and compress all log files in. The originals will be removed once compressed.</param>
        /// <param name="dirSearchOption">Use this to set whether to search the given directory recursively or not. Default is no recursion (subdirs are not included).</param>
        /// <param name="deleteSourceFilesOnceCompressed">If set to false will keep the source .csv file once the .zst was created, as opposed to removing the original file by default.</param>
        /// <param name="compressionLevel">Compression efficiency, 1 (low) to 22 (high), default 3, set to 0 to use default!</param>
        /// <param name="skipFileNameAndExt">If this callback invocation returns true the source .csv file with the given name + ext will be skipped, else will be compressed.</param>
        public static void CompressFilesInDir(string dirPath, SearchOption dirSearchOption = SearchOption.TopDirectoryOnly, bool deleteSourceFilesOnceCompressed = true, int compressionLevel = 3, Func<string, bool> skipFileNameAndExt = null)
        {
            if (!Directory.Exists(dirPath))
                return;

            const string ExtCsv = ".csv";
            const string ExtZst = ".zst";

            // Only .csv sources are picked up, so existing .zst files are never compressed again.
            // AllDirectories also includes subdirectories.
            var logFilesPaths = Directory.GetFiles(dirPath, "*" + ExtCsv, dirSearchOption);
            foreach (string sourceFilePath in logFilesPaths)
            {
                if (skipFileNameAndExt != null && skipFileNameAndExt.Invoke(Path.GetFileName(sourceFilePath)))
                    continue;

                // Appending ".zst" gives the ".csv.zst" form that LogFilesDir.TryParseFileName
                // accepts.
                string targetFilePath = sourceFilePath + ExtZst;
                bool compressed = false;

                try
                {
                    // A source removed after listing returns without throwing and counts as
                    // compressed. The following File.Delete on a missing file does not throw.
                    Compress(sourceFilePath, targetFilePath, out bool _, compressionLevel);
                    compressed = true;
                }
                catch (Exception ex)
                {
                    string fileName = Path.GetFileName(sourceFilePath);
                    FLog.CloseFileAndLogErrorToMemory("File compression failed on: " + fileName + "! (not unexpected when multiple process instances are active)", ex);
                }

                // The source is deleted only after its compressed file has been fully written.
                if (deleteSourceFilesOnceCompressed && compressed)
                {
                    try
                    {
                        File.Delete(sourceFilePath);
                    }
                    catch (Exception ex)
                    {
                        FLog.CloseFileAndLogErrorToMemory("Failed to delete compressed file: " + Path.GetFileName(sourceFilePath) + "! (not unexpected when multiple process instances are active)", ex);
                    }
                }
            }
        }

        /// <summary>Will overwrite output file, be careful! Use `CompressFilesInDir` for batch compressing an entire dir of log files!</summary>
        /// <param name="inputFilePath">The uncompressed file to compress from on disk.</param>
        /// <param name="outputFilePath">The path to save the zStd (*.zst) compressed file to on disk.</param>
        /// <param name="inputNotFound">Set to true if the given input file was not found on disk.</param>
        /// <param name="compressionLevel">Compression efficiency, 1 (low) to 22 (high), default 3, set to 0 to use default!</param>
        public static void Compress(string inputFilePath, string outputFilePath, out bool inputNotFound, int compressionLevel = 3)
        {
            FileStream fileReader;
            try
            {
                // Only not-found errors are reported through inputNotFound, and no output is
                // created then. Other open errors, such as a sharing violation, propagate.
                fileReader = File.OpenRead(inputFilePath);
                inputNotFound = false;
            }
            catch (DirectoryNotFoundException) { inputNotFound = true; return; }
            catch (FileNotFoundException) { inputNotFound = true; return; }

            try
            {
                using (fileReader)
                {
                    // File.Create truncates any existing output file.
                    using (var fileWriterCompressed = File.Create(outputFilePath))
                    {
                        // The compression stream is disposed before the file, so the final frame
                        // is flushed into the file before it closes.
                        using (var outStream = new CompressionStream(fileWriterCompressed, level: compressionLevel))
                        {
                            fileReader.CopyTo(outStream); //a potentially speed buffered copy
                        }
                    }
                }
            }
            catch
            {
                // A partial .zst is removed so it cannot pass for a complete one. A cleanup
                // failure only warns, and the original error is still rethrown.
                try //clean-up handling
                {
                    if (File.Exists(outputFilePath))
                    {
                        File.Delete(outputFilePath);
                    }
                }
                catch (Exception delEx)
                {
                    FLog.Warn("Failed to clean up after compression error!", delEx);
                }

                throw;
            }
        }

        /// <summary>Value to be used for setting minimum compression level when calling Compress or CompressFilesInDir (fastest, lowest efficiency).</summary>
        public static int MinCompressionLevel => Compressor.MinCompressionLevel;

        /// <summary>Value to be used for setting maximum compression level when calling Compress or CompressFilesInDir. This is 22 (slowest, greatest efficiency).</summary>
        public static int MaxCompressionLevel => Compressor.MaxCompressionLevel;

        internal static bool ContainsText(string source, string part)
        {
            // A null source or an empty part gives false.
            return !String.IsNullOrEmpty(part) && ((source?.IndexOf(part, StringComparison.OrdinalIgnoreCase) ?? -1) != -1);
        }
    }
}

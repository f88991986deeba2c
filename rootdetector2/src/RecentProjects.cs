using System;
using System.IO;
using System.Linq;
using Zennorio.Log;

namespace rootdetector2
{
    /// <summary>
    /// The project files opened or saved last, newest first, kept in recent_projects.txt in the app folder.
    /// </summary>
    internal static class RecentProjects
    {
        private const int MaxCount = 10;

        private static string FilePath => Path.Combine(MainForm.GetAppDirectory(), "recent_projects.txt");

        /// <returns>The saved list without the files that no longer exist; never throws.</returns>
        public static string[] TryLoad()
        {
            try
            {
                // No file yet means an empty list.
                string[] paths = File.Exists(FilePath) ? File.ReadAllLines(FilePath) : new string[0];
                Update(ref paths);
                return paths;
            }
            catch (Exception ex)
            {
                FLog.Warn("Failed to load the recent projects!", ex);
                return new string[0];
            }
        }

        /// <summary>Drops the files that no longer exist.</summary>
        public static void Update(ref string[] recentProjectFilePaths)
        {
            // Missing files are dropped before the cap, so they never take one of the MaxCount
            // places; null and blank entries are dropped too.
            recentProjectFilePaths = (recentProjectFilePaths ?? new string[0])
                .Where(path => !string.IsNullOrWhiteSpace(path) && File.Exists(path))
                .Take(MaxCount)
                .ToArray();
        }

        /// <summary>Puts <paramref name="path"/> first (once).</summary>
        public static void Update(ref string[] recentProjectFilePaths, string path)
        {
            // Full path, so the same file reached through different relative paths matches.
            string fullPath = Path.GetFullPath(path);
            recentProjectFilePaths = new[] { fullPath }
                .Concat((recentProjectFilePaths ?? new string[0]).Where(p => !string.Equals(p, fullPath, StringComparison.OrdinalIgnoreCase)))
                .ToArray();
            Update(ref recentProjectFilePaths);
        }

        public static void Save(string[] recentProjectFilePaths)
        {
            try
            {
                // Failures are only logged; the previous file, if any, stays as it was.
                File.WriteAllLines(FilePath, recentProjectFilePaths ?? new string[0]);
            }
            catch (Exception ex)
            {
                FLog.Warn("Failed to save the recent projects!", ex);
            }
        }
    }
}

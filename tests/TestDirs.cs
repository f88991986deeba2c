/*
 * Helpers for tests: unique temporary folders, polling for a condition, and redirecting the app
 * folder through an environment variable. Parallel runs are disabled for the whole assembly
 * because tests change process-wide environment variables.
 */
using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace rootdetector2.Tests
{
    internal static class TestDirs
    {
        internal static string NewTempDir()
        {
            // A GUID in N format gives each call its own folder.
            var path = Path.Combine(Path.GetTempPath(), "rd2tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        internal static bool WaitUntil(Func<bool> condition, double seconds = 10)
        {
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            // The condition is checked before the deadline, so one that is already true returns at
            // once; otherwise it is polled every 20 ms.
            while (!condition())
            {
                if (DateTime.UtcNow > deadline)
                    return false;
                System.Threading.Thread.Sleep(20);
            }
            return true;
        }

        /// <summary>Points the program's app folder (ApplicationData/rootdetector2) at a new temporary folder.</summary>
        internal static string NewAppDirectory()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", NewTempDir());
            return MainForm.GetAppDirectory();
        }
    }
}

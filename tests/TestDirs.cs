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
            var path = Path.Combine(Path.GetTempPath(), "rd2tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }
    }
}

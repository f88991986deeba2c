/*
 * Runs a StandInServer on a free loopback port and sets the program's server URL variable to it,
 * so code under test reaches this server. Stop and Start let a test take the server down and bring
 * it up again on the same port and folders, and Dispose stops it and clears the variable.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Zennorio.Utils;
using ZennorioServer;

namespace rootdetector2.Tests
{
    /// <summary>The server stand-in on a free port, with the program pointed at it.</summary>
    internal sealed class ServerUnderTest : IDisposable
    {
        private StandInServer server;

        internal ServerUnderTest()
        {
            // Port 0 lets the OS pick a free port; the listener is stopped at once so the server
            // can bind it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Environment.SetEnvironmentVariable(ZennorioUtils.ServerUrlVariable, $"http://127.0.0.1:{Port}");
            Start();
        }

        internal int Port { get; }

        internal string UploadsDir { get; } = TestDirs.NewTempDir();

        internal string FilesDir { get; } = TestDirs.NewTempDir();

        internal void AddFile(string relativePath, string content)
        {
            string path = Path.Combine(FilesDir, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
        }

        internal void Start() => server = StandInServer.Start(Port, UploadsDir, FilesDir);

        internal void Stop()
        {
            // Nulling the field makes a second Stop, as from Dispose after a test's own Stop, do
            // nothing.
            server?.Dispose();
            server = null;
        }

        public void Dispose()
        {
            Stop();
            Environment.SetEnvironmentVariable(ZennorioUtils.ServerUrlVariable, null);
        }
    }
}

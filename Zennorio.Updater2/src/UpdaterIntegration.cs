using System;
using System.Diagnostics;
using System.Net.Http;

namespace Zennorio.Updater2
{
    /// <summary>
    /// What the updater needs from the program: how it reaches the update server and how it starts an installer.
    /// </summary>
    public class UpdaterIntegration
    {
        /// <summary>How long a request may wait for the server's answer.</summary>
        public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(10);

        internal HttpClient CreateHttpClient()
        {
            // Timeout is read when each client is built, so a change applies from the next request
            // on.
            return new HttpClient { Timeout = Timeout };
        }

        internal string DownloadString(string url)
        {
            using (var client = CreateHttpClient())
            {
                // Blocks the caller until the body arrives. GetResult rethrows the task's own
                // exception, not an AggregateException.
                return client.GetStringAsync(Zennorio.Utils.ZennorioUtils.ResolveServerUrl(url)).GetAwaiter().GetResult();
            }
        }

        public virtual void StartInstaller(string installerFilePath)
        {
            // UseShellExecute opens the file through its shell association, so an installer that
            // needs elevation can show its prompt. The program can override this method.
            Process.Start(new ProcessStartInfo(installerFilePath) { UseShellExecute = true });
        }
    }

    public enum UpdateResult
    {
        FailedToConnect,
        Cancel,
        StartedInstaller,
    }
}

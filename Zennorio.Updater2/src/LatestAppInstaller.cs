/*
 * Reads the update server's JSON metadata into a version, an installer address and a downgrade
 * flag, and downloads that installer with progress and cancellation. MetadataFileUrl builds the
 * metadata query from client information. DownloadLatestInfo fetches and parses the metadata and
 * returns null on any failure, and DownloadInstallerAsync then streams the installer to disk. Both
 * downloads use UpdaterIntegration for the HTTP client and its timeout, and both go through
 * ResolveServerUrl.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Zennorio.Updater2
{
    /// <summary>
    /// The latest version of the application, as the update server's metadata file describes it:
    /// <c>{ "version": "2.1.0", "installer_url": "https://…/setup.exe", "offer_downgrade": false }</c>
    /// </summary>
    public class LatestAppInstaller
    {
        private readonly bool offerDowngrade;

        public static class MetadataFileUrl
        {
            private const string RootDetectorUrl = "https://files.vendor.example/rootdetector/latest.json";

            /// <summary>What the server is told about the client: app version, OS and a hash of the system id.</summary>
            public static IDictionary<string, string> GetClientInfoDict(Version currentAppVersion, string appDirPath)
            {
                string os = Utils.TryGetOSFriendlyVersion();
                string systemId = Utils.TryGetSystemUUID();
                // Every key is always present: app_version is empty for a null version, os falls
                // back to Environment.OSVersion when the friendly name is blank, and only a
                // SHA-256 digest of the system id is sent, or an empty string when no id is found.
                return new Dictionary<string, string>
                {
                    { "app_version", currentAppVersion?.ToString() ?? "" },
                    { "os", string.IsNullOrWhiteSpace(os) ? Environment.OSVersion.VersionString : os },
                    { "system_id", string.IsNullOrEmpty(systemId) ? "" : Sha256Hex(systemId) },
                };
            }

            public static string GetRootDetector(IDictionary<string, string> clientInfo)
            {
                // Keys and values are escaped with EscapeDataString, and a null value is sent as
                // empty. For example, os "Windows 10" becomes "os=Windows%2010".
                return RootDetectorUrl + "?" + string.Join("&",
                    clientInfo.Select(kvp => Uri.EscapeDataString(kvp.Key) + "=" + Uri.EscapeDataString(kvp.Value ?? "")));
            }

            private static string Sha256Hex(string text)
            {
                using (var sha = SHA256.Create())
                {
                    // Each byte becomes two lowercase hex digits, which gives a 64-character
                    // string.
                    return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2")));
                }
            }
        }

        private LatestAppInstaller(Version version, string installerUrl, bool offerDowngrade)
        {
            Version = version;
            InstallerUrl = installerUrl;
            this.offerDowngrade = offerDowngrade;
        }

        public Version Version { get; }

        public string InstallerUrl { get; }

        /// <summary>True if the server offers this (older) version to a client that has a newer one.</summary>
        public bool OfferDowngrade(Version currentAppVersion)
        {
            // Both conditions must hold. If the offered version equals the current one, this
            // returns false.
            return offerDowngrade && Version < currentAppVersion;
        }

        /// <returns>The latest version, or null if the server can't be reached or its answer can't be read.</returns>
        public static LatestAppInstaller DownloadLatestInfo(string metadataFileUrl, IDictionary<string, string> clientInfo,
            UpdaterIntegration integration, string appDirPath)
        {
            try
            {
                // A non-JSON answer or a missing or malformed version throws and ends in null, the
                // same as a network error. A missing offer_downgrade counts as false.
                JObject metadata = JObject.Parse(integration.DownloadString(metadataFileUrl));
                return new LatestAppInstaller(
                    Version.Parse((string)metadata["version"]),
                    (string)metadata["installer_url"],
                    (bool?)metadata["offer_downgrade"] ?? false);
            }
            catch (Exception ex)
            {
                Zennorio.Utils.ZennorioUtils.RaiseSilentErrorLog("Failed to download the latest version's metadata!", ex);
                return null;
            }
        }

        /// <summary>Downloads the installer into <paramref name="downloadDirPath"/>.</summary>
        /// <returns>The installer's path.</returns>
        public async Task<string> DownloadInstallerAsync(string downloadDirPath, UpdaterIntegration integration,
            IProgress<int> progress, CancellationToken cancellationToken)
        {
            Directory.CreateDirectory(downloadDirPath);
            // The file is named after the last path segment of the installer address, so
            // ".../setup.exe" becomes setup.exe in downloadDirPath. File.Create overwrites an
            // existing file with that name.
            string filePath = Path.Combine(downloadDirPath, Path.GetFileName(new Uri(InstallerUrl).LocalPath));
            try
            {
                // ResponseHeadersRead returns once the headers arrive, so the body is read in
                // chunks below instead of being buffered whole, and that is what allows progress
                // reports.
                using (var client = integration.CreateHttpClient())
                using (var response = await client.GetAsync(Zennorio.Utils.ZennorioUtils.ResolveServerUrl(InstallerUrl),
                    HttpCompletionOption.ResponseHeadersRead, cancellationToken))
                {
                    response.EnsureSuccessStatusCode();
                    // Without a Content-Length header, total is 0 and no progress is reported.
                    long total = response.Content.Headers.ContentLength ?? 0;
                    using (var input = await response.Content.ReadAsStreamAsync())
                    using (var output = File.Create(filePath))
                    {
                        var buffer = new byte[81920];
                        long received = 0;
                        int count;
                        while ((count = await input.ReadAsync(buffer, 0, buffer.Length, cancellationToken)) > 0)
                        {
                            await output.WriteAsync(buffer, 0, count, cancellationToken);
                            received += count;
                            // Multiplying before dividing keeps precision: 3,000,000 of 12,000,000
                            // bytes gives 300,000,000 / 12,000,000 = 25.
                            if (total > 0)
                                progress?.Report((int)(100 * received / total));
                        }
                    }
                }

                return filePath;
            }
            catch
            {
                // Removes the partial file on any failure, including cancellation, before
                // rethrowing.
                File.Delete(filePath);
                throw;
            }
        }
    }
}

using System;

namespace Zennorio.Utils
{
    public static partial class ZennorioUtils
    {
        /// <summary>
        /// The environment variable that points the maker's services (error report upload, update metadata,
        /// changelog, installer) at another server, e.g. "http://127.0.0.1:8765". Unset: the addresses stay.
        /// </summary>
        public const string ServerUrlVariable = "ZENNORIO_SERVER_URL";

        /// <summary>
        /// Replaces the scheme, host and port of <paramref name="url"/> with those of <see cref="ServerUrlVariable"/>, if it is set.
        /// </summary>
        public static string ResolveServerUrl(string url)
        {
            string server = Environment.GetEnvironmentVariable(ServerUrlVariable);
            // An unset, empty or whitespace-only variable returns url unchanged, without parsing
            // or normalizing it.
            if (string.IsNullOrWhiteSpace(server))
            {
                return url;
            }

            // Both url and the variable must be absolute URIs, or the Uri constructor throws. The
            // path, query and fragment of url are kept.
            var original = new Uri(url);
            var replacement = new Uri(server);
            return new UriBuilder(original) { Scheme = replacement.Scheme, Host = replacement.Host, Port = replacement.Port }.Uri.AbsoluteUri;
        }
    }
}

/*
 * Reports whether the running Windows build is new enough, judging by the build number and update
 * revision in HKLM. IsSupportedOS reads CurrentBuild as a string and parses it, then reads UBR as
 * an integer, both through TryGetValueFromHKLM, and returns a readable version description
 * alongside the answer.
 */
using System;
using System.Globalization;
using System.Linq;

using Microsoft.Win32;

namespace Zennorio.Bluetooth
{
    public static class WinRT
    {
        /// <summary>
        /// A build below this still gets a description but returns false, e.g. build 10240 gives
        /// "Windows 10 (build 10240.x)" and false.
        /// </summary>
        private const Int32 MinimumBuildNumber = 10586;

        public static Boolean IsSupportedOS(out String osVersionInfo)
        {
            //
            // Make sure the OS supports the Bluetooth APIs that we use.
            //
            if (!TryGetValueFromHKLM<String>(path: @"SOFTWARE\Microsoft\Windows NT\CurrentVersion", key: "CurrentBuild", out String build)
                || !Int32.TryParse(build, NumberStyles.Integer, CultureInfo.InvariantCulture, out Int32 buildNum))
            {
                osVersionInfo = "unknown OS";
                return false;
            }

            // Do *not* use `Environment.OSVersion` because it was the canonical example
            // of "lying about the return value from GetVersionEx".
            //
            // https://docs.microsoft.com/en-us/windows/desktop/sysinfo/getting-the-system-version

            if (!TryGetValueFromHKLM<Int32>(path: @"SOFTWARE\Microsoft\Windows NT\CurrentVersion", key: "UBR", out Int32 rev))
            {
                // A missing UBR value is treated as an OS older than Windows 10.
                osVersionInfo = "version less than Windows 10";
                return false;
            }

            //
            // The current Win10 builds are 192xx, and Win11 builds are 22000.x.
            //
            if (buildNum < 22000)
            {
                osVersionInfo = FormattableString.Invariant($"Windows 10 (build {buildNum}.{rev})");
            }
            else
            {
                osVersionInfo = FormattableString.Invariant($"at least Windows 11 (build {buildNum}.{rev})");
            }

            return (buildNum >= MinimumBuildNumber);
        }

        static Boolean TryGetValueFromHKLM<T>(String path, String key, out T value)
        {
            // Setting the default first leaves the out value assigned on every false return.
            value = default(T);
            try
            {
                using (RegistryKey subkey = Registry.LocalMachine.OpenSubKey(path))
                {
                    if (subkey == null) { return false; }

                    Object regValue = subkey.GetValue(key);
                    if (regValue == null) { return false; }

                    // A value whose registry type does not match T, such as a string read as
                    // Int32, throws here and ends up as false below.
                    value = (T)regValue;
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }
    }
}

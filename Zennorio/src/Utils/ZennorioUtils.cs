using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using Microsoft.Win32;

namespace Zennorio.Utils
{
    public static partial class ZennorioUtils
    {
        /// <summary>
        /// Raised by the Zennorio libraries for errors they swallow: (library, message, exception, caller).
        /// </summary>
        public static event Action<(string area, string message, Exception exception, string file, string member, int line)> SilentErrorLog;

        /// <summary>
        /// This must not throw. It is used inside catch blocks.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void RaiseSilentErrorLog(string message, Exception exception,
            [CallerFilePath] string file = "", [CallerMemberName] string member = "",
            [CallerLineNumber] int line = 0)
        {
            try
            {
                // NoInlining keeps this method a real stack frame. GetCallingAssembly then names
                // the library that called it, not the caller's caller.
                string area = Assembly.GetCallingAssembly().GetName().Name;
                // Handlers run on the thread that swallowed the error. An exception from a handler
                // is caught below.
                SilentErrorLog?.Invoke((area, message, exception, file, member, line));
            }
            catch
            {
                // do not throw from here
            }
        }

        private const string BluetoothSettingsKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Bluetooth";
        private const string DiscoveryModeValueName = "DiscoveryMode";
        private const int DiscoveryModeAdvanced = 1;

        /// <summary>
        /// Windows 11 lists only some nearby Bluetooth devices unless "Bluetooth devices discovery" is set to
        /// "Advanced". Sets it for the current user; on systems without this setting there is nothing to do.
        /// </summary>
        public static bool TrySetWin11BluetoothDiscoveryModeToAdvanced(out Exception exception)
        {
            exception = null;
            try
            {
                // Other platforms, and Windows builds below 22000, have no such setting, so they
                // count as success.
                if (Environment.OSVersion.Platform != PlatformID.Win32NT || IsWin11OrLater() == false)
                {
                    return true;
                }

                // CreateSubKey opens the key, or creates it if missing, and it can be written for
                // the current user.
                using (var key = Registry.CurrentUser.CreateSubKey(BluetoothSettingsKeyPath))
                {
                    // The write is skipped only when the value is already the integer 1. A value
                    // of another type is overwritten as a DWORD.
                    if (key.GetValue(DiscoveryModeValueName) is int current && current == DiscoveryModeAdvanced)
                    {
                        return true;
                    }

                    key.SetValue(DiscoveryModeValueName, DiscoveryModeAdvanced, RegistryValueKind.DWord);
                }

                return true;
            }
            catch (Exception ex)
            {
                exception = ex;
                return false;
            }
        }

        private static bool IsWin11OrLater()
        {
            using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
            {
                // A missing key, or a CurrentBuild that is not a number, counts as older than
                // Windows 11.
                return int.TryParse(key?.GetValue("CurrentBuild") as string, out int build) &&
                    build >= 22000;
            }
        }
    }
}

/*
 * Builds a readable Windows version string from values under the HKLM Windows NT CurrentVersion
 * registry key, and reads the machine's product UUID through a WMI query. Each public Get method
 * has a Try wrapper that turns any exception into an empty string. WithPrefix lets missing parts
 * drop out of the joined text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Security.Cryptography;

using Microsoft.Win32;

namespace Zennorio.Updater2
{
	public static class Utils
	{
		public static string TryGetOSFriendlyVersion()
		{
			try
			{ return Utils.GetOSFriendlyVersion(); }
			catch
			{ return string.Empty; }
		}
		public static string GetOSFriendlyVersion()
		{
			// szebb Windows verziószám eléréséhez: https://stackoverflow.com/questions/62680/how-to-find-out-which-version-of-windows-im-running-on/33667741#33667741
			string ProductName = HKLM_GetValue(@"SOFTWARE\MICROSOFT\Windows NT\CurrentVersion", @"ProductName", default(string));
			// Adds the "Microsoft" prefix only when a name was read and does not already start
			// with it.
			if ((ProductName != null) && !ProductName.StartsWith(@"Microsoft", StringComparison.OrdinalIgnoreCase)) ProductName = @"Microsoft " + ProductName;
			string DisplayVersion = HKLM_GetValue(@"SOFTWARE\MICROSOFT\Windows NT\CurrentVersion", @"DisplayVersion", default(string));
			string CurrentBuild = HKLM_GetValue(@"SOFTWARE\MICROSOFT\Windows NT\CurrentVersion", @"CurrentBuild", default(string));
			string CSDVersion = HKLM_GetValue(@"SOFTWARE\MICROSOFT\Windows NT\CurrentVersion", @"CSDVersion", default(string));
			// frissítés számlálója (elvben nem létezik Windows 7-ben, Windows 10-ben meg kellene)
			int? UBR = HKLM_GetValue(@"SOFTWARE\MICROSOFT\Windows NT\CurrentVersion", @"UBR", -1); if (UBR == -1) UBR = null;

			// https://stackoverflow.com/questions/31140812/how-to-detect-whether-windows-is-10-or-11-using-c-sharp
			if (int.TryParse(CurrentBuild, NumberStyles.Integer, CultureInfo.InvariantCulture, out int CurrentBuildInt) && (CurrentBuildInt >= 22000)) ProductName = ProductName.Replace(@"Windows 10", @"Windows 11");

			// For example, "Windows 10 Pro", "22H2", build "19045" and UBR 1234 give "Microsoft
			// Windows 10 Pro 22H2 (build 19045.1234)".
			return ProductName + WithPrefix(DisplayVersion) + WithPrefix(CSDVersion) + @" (build " + CurrentBuild + WithPrefix(UBR?.ToString(CultureInfo.InvariantCulture), '.') + @")";
		}
		private static T HKLM_GetValue<T>(string path, string key, T errorResult = default(T))
		{
			try
			{
				var openedKey = Registry.LocalMachine.OpenSubKey(path);
				// OpenSubKey returns null when the key does not exist.
				if (openedKey == null) return errorResult;
				using (openedKey)
				{
					var regValue = openedKey.GetValue(key);
					if (regValue == null) return errorResult;
					// A value of another type makes this cast throw, and the catch below returns
					// errorResult instead.
					return (T)regValue;
				}
			}
			catch { return errorResult; }
		}

		public static string TryGetSystemUUID()
		{
			try
			{ return Utils.GetSystemUUID(); }
			catch
			{ return string.Empty; }
		}
		public static string GetSystemUUID()
		{
			var items = new List<string>();
			using (var mbs = new ManagementObjectSearcher(@"SELECT UUID FROM Win32_ComputerSystemProduct"))
			using (var mbsList = mbs.Get())
				foreach (var mo in mbsList)
					try
					{
						// Only string UUID values are kept, and each management object is disposed
						// after it is read.
						if (mo[@"UUID"] is string uuid) items.Add(uuid);
					}
					finally { mo.Dispose(); }
			// Sorting keeps the joined result in the same order across calls, and an empty list
			// gives null.
			items.Sort();
			var result = ((items != null) && (items.Count > 0)) ? string.Join(@",", items.ToArray()) : null;
			return result?.Trim();
		}

		/// <summary>
		/// "22H2" becomes " 22H2", while null or whitespace becomes an empty string.
		/// </summary>
		internal static string WithPrefix(string str, char prefix = ' ') { return !string.IsNullOrWhiteSpace(str) ? prefix + str.Trim() : string.Empty; }
	}
}

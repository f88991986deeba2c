// Stand-in for the Bluetooth hardware behind WinRT: the radio and the devices come from environment
// variables, read on every call:
//   ZENNORIO_BT_RADIO            name of the Bluetooth radio; unset: no radio (and no devices)
//   ZENNORIO_BT_BLE_DEVICES      BLE devices,     "AA:BB:CC:DD:EE:01=Name;AA:BB:CC:DD:EE:02=Other"
//   ZENNORIO_BT_CLASSIC_DEVICES  Classic devices, same form
//   ZENNORIO_BT_BLE_DATA         file (or pipe) whose appended bytes a connected BLE device notifies
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Windows
{
    internal static class StandInBluetooth
    {
        internal const string BleProtocolId = "bb7bb05e-5972-42b5-94fc-76eaa7084d49";
        internal const string ClassicProtocolId = "e0cbf06c-cd8b-4647-bb8a-263b43f0f974";

        private static int radioIsOff;

        internal static string RadioName => Environment.GetEnvironmentVariable("ZENNORIO_BT_RADIO");

        internal static bool RadioIsOn
        {
            get => System.Threading.Volatile.Read(ref radioIsOff) == 0;
            set => System.Threading.Volatile.Write(ref radioIsOff, value ? 0 : 1);
        }

        internal static string BleDataPath => Environment.GetEnvironmentVariable("ZENNORIO_BT_BLE_DATA");

        internal static IReadOnlyList<(ulong address, string name)> Devices(bool ble)
        {
            if (string.IsNullOrEmpty(RadioName) || !RadioIsOn)
            {
                return Array.Empty<(ulong, string)>();
            }

            string list = Environment.GetEnvironmentVariable(ble ? "ZENNORIO_BT_BLE_DEVICES" : "ZENNORIO_BT_CLASSIC_DEVICES") ?? "";
            return list.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(entry => entry.Split(new[] { '=' }, 2))
                .Select(parts => (ParseAddress(parts[0].Trim()), parts.Length > 1 ? parts[1].Trim() : ""))
                .ToArray();
        }

        internal static ulong ParseAddress(string address)
        {
            return ulong.Parse(address.Replace(":", ""), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        }

        internal static string FormatAddress(ulong address)
        {
            string hex = address.ToString("x12", CultureInfo.InvariantCulture);
            return string.Join(":", Enumerable.Range(0, 6).Select(i => hex.Substring(2 * i, 2)));
        }
    }
}

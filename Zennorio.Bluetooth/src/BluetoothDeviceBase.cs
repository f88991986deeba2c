/*
 * Base for devices found by the WinRT enumeration. It wraps one DeviceInformation whose name,
 * signal strength and address are read under a single lock, and UpdateDeviceInfo applies
 * enumeration updates and raises PropertyChanged for each of those three values that changed. It
 * also converts addresses between the "AA:BB:CC:DD:EE:FF" text form and a ulong. Exceptions from
 * PropertyChanged handlers are reported through BluetoothSettings instead of thrown.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using Windows.Devices.Enumeration;

namespace Zennorio.Bluetooth
{
    /// <summary>
    /// A Bluetooth device found by the WinRT device enumeration (one association endpoint).
    /// </summary>
    public abstract class BluetoothDeviceBase : DisposableBase, INotifyPropertyChanged
    {
        private const string DeviceAddressKey = "System.Devices.Aep.DeviceAddress";
        private const string SignalStrengthKey = "System.Devices.Aep.SignalStrength";

        /// <summary>
        /// C# locks are re-entrant, so UpdateDeviceInfo can read Name, RSSI and
        /// BluetoothAddressString while it already holds this lock.
        /// </summary>
        private readonly object deviceInfoLock = new object();
        private readonly DeviceInformation deviceInfo;

        public static class IdEqualityComparer
        {
            public static readonly StringComparer Comparer = StringComparer.OrdinalIgnoreCase;
        }

        protected BluetoothDeviceBase(DeviceInformation devInfo)
        {
            deviceInfo = devInfo ?? throw new ArgumentNullException(nameof(devInfo));
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public string DeviceInfoId => deviceInfo.Id;

        public string Name
        {
            get
            {
                lock (deviceInfoLock)
                    return deviceInfo.Name;
            }
        }

        /// <summary>Signal strength in dBm, null when unknown.</summary>
        public int? RSSI
        {
            get
            {
                lock (deviceInfoLock)
                    return TryGetDeviceProperty(deviceInfo, SignalStrengthKey) as int?;
            }
        }

        /// <summary>The address as "AA:BB:CC:DD:EE:FF".</summary>
        public virtual string BluetoothAddressString
        {
            get
            {
                lock (deviceInfoLock)
                    return (TryGetDeviceProperty(deviceInfo, DeviceAddressKey) as string)?.ToUpperInvariant();
            }
        }

        /// <summary>
        /// A missing address parses to 0.
        /// </summary>
        public ulong BluetoothAddressUInt64 => ParseAddress(BluetoothAddressString);

        public void UpdateDeviceInfo(DeviceInformationUpdate update)
        {
            // The three arrays line up by index: names[i] is raised when before[i] and after[i]
            // differ.
            string[] names = { nameof(Name), nameof(RSSI), nameof(BluetoothAddressString) };
            object[] before, after;
            lock (deviceInfoLock)
            {
                before = new object[] { Name, RSSI, BluetoothAddressString };
                // Reading before and after under the same lock makes the difference reflect
                // exactly this update.
                deviceInfo.Update(update);
                after = new object[] { Name, RSSI, BluetoothAddressString };
            }

            for (int i = 0; i < names.Length; ++i)
            {
                // The static Equals handles null, and boxed int? values compare by value, so an
                // unchanged RSSI raises nothing.
                if (!Equals(before[i], after[i]))
                    RaisePropertyChanged(names[i]);
            }
        }

        /// <returns>The raw property value, or null if it is absent. Never throws.</returns>
        public static object TryGetDeviceProperty(DeviceInformation devInfo, string propertyKey)
        {
            try
            {
                // A null devInfo yields null, and any exception from reading the properties is
                // swallowed.
                IReadOnlyDictionary<string, object> properties = devInfo?.Properties;
                return (properties != null && properties.TryGetValue(propertyKey, out object value)) ? value : null;
            }
            catch
            {
                return null;
            }
        }

        internal static ulong ParseAddress(string address)
        {
            if (string.IsNullOrEmpty(address))
                return 0;

            // "AA:BB:CC:DD:EE:FF" becomes "AABBCCDDEEFF" and then 0xAABBCCDDEEFF; text that is not
            // hex throws FormatException.
            return ulong.Parse(address.Replace(":", ""), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        }

        /// <returns>"AA:BB:CC:DD:EE:FF"</returns>
        public static string FormatAddress(ulong address)
        {
            // X12 pads to twelve digits, for example 0x1A2B gives "000000001A2B" and then
            // "00:00:00:00:1A:2B".
            string hex = address.ToString("X12", CultureInfo.InvariantCulture);
            return string.Join(":", Enumerable.Range(0, 6).Select(i => hex.Substring(2 * i, 2)));
        }

        protected void RaisePropertyChanged(string propertyName)
        {
            try
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
            catch (Exception ex)
            {
                BluetoothSettings.RaiseUnhandledException(new BluetoothException($"Failed to raise PropertyChanged({propertyName})!", ex));
            }
        }

        protected override void OnDispose()
        {
            // Dropping all subscribers here keeps late events from reaching handlers of a disposed
            // device.
            PropertyChanged = null;
        }
    }

    public class BtClassicDevice : BluetoothDeviceBase
    {
        public BtClassicDevice(DeviceInformation devInfo)
            : base(devInfo)
        {
        }
    }
}

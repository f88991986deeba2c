/*
 * Represents one selectable device, either a serial port or a BLE device, keyed by a single
 * non-empty string whose meaning depends on IsBle. Equality, hashing and the == operators use only
 * the kind and the key, ignoring case, so entries from different refreshes match while their names
 * and flags differ; AllMembersEqualComparer adds the name and flags when everything must match.
 * From rebuilds the last-used entries from the settings, and SaveLastDeviceUsedTo writes an entry
 * back.
 */
using System;
using System.Collections.Generic;
using rootdetector2;

namespace SerialCommunication
{
    /// <summary>
    /// One entry of the device list: a serial port (by port name) or a BLE device (by address).
    /// Two entries are equal when they name the same device.
    /// </summary>
    public class DeviceInfo : IEquatable<DeviceInfo>
    {
        /// <summary>
        /// The one key for both kinds; PortName and BleAddress each expose it only for their own
        /// kind and return null for the other.
        /// </summary>
        private readonly string portNameOrBleAddress;

        public DeviceInfo(bool isBle, string portNameOrBleAddress, string displayName)
        {
            if (string.IsNullOrEmpty(portNameOrBleAddress))
                throw new ArgumentException("Missing port name or BLE address!", nameof(portNameOrBleAddress));

            IsBle = isBle;
            this.portNameOrBleAddress = portNameOrBleAddress;
            // A null or empty name falls back to the key, so DisplayName is never empty; ToString
            // relies on this to show a bare port name.
            DisplayName = string.IsNullOrEmpty(displayName) ? portNameOrBleAddress : displayName;
        }

        public bool IsBle { get; }

        public string PortName => IsBle ? null : portNameOrBleAddress;

        public string BleAddress => IsBle ? portNameOrBleAddress : null;

        public string DisplayName { get; private set; }

        /// <summary>A Bluetooth serial port whose device the Bluetooth Classic search currently sees.</summary>
        public bool IsDeviceActive { get; set; }

        public bool IsLastBleDeviceOpened { get; set; }

        public void UpdateNameFrom(DeviceInfo other)
        {
            // other == this uses the overloaded equality, so a name is taken only from an entry
            // for the same device, in any letter case, and is never replaced by an empty one.
            // Example: COM3 named "COM3", updated from com3 named "Sensor", becomes "Sensor".
            if (other == this && !string.IsNullOrEmpty(other.DisplayName))
                DisplayName = other.DisplayName;
        }

        public override string ToString()
        {
            if (IsBle)
                return $"{DisplayName} (BLE {BleAddress})";

            // A name defaulted to the port name is shown once: "COM3" rather than "COM3 - COM3".
            string name = DisplayName == PortName ? PortName : $"{PortName} - {DisplayName}";
            return IsDeviceActive ? name + " ✓" : name;
        }

        /// <summary>
        /// The kind is compared too, so a port and a BLE device with the same string are different
        /// entries.
        /// </summary>
        public bool Equals(DeviceInfo other) =>
            !(other is null) && IsBle == other.IsBle &&
            string.Equals(portNameOrBleAddress, other.portNameOrBleAddress, StringComparison.OrdinalIgnoreCase);

        public override bool Equals(object obj) => Equals(obj as DeviceInfo);

        /// <summary>
        /// Hashes with the same case-insensitive comparer Equals uses, so entries differing only in
        /// letter case hash alike.
        /// </summary>
        public override int GetHashCode() => IsBle.GetHashCode() ^ StringComparer.OrdinalIgnoreCase.GetHashCode(portNameOrBleAddress);

        /// <summary>
        /// Two nulls are equal; a null and an instance are not.
        /// </summary>
        public static bool operator ==(DeviceInfo left, DeviceInfo right) => left is null ? right is null : left.Equals(right);

        public static bool operator !=(DeviceInfo left, DeviceInfo right) => !(left == right);

        /// <summary>Compares every member: the device, its name and its flags.</summary>
        public class AllMembersEqualComparer : IEqualityComparer<DeviceInfo>
        {
            public static AllMembersEqualComparer Default { get; } = new AllMembersEqualComparer();

            /// <summary>
            /// x == y first settles nulls and device identity; when both are null the result is
            /// true without reading any member.
            /// </summary>
            public bool Equals(DeviceInfo x, DeviceInfo y) =>
                x == y && (x is null ||
                    (x.DisplayName == y.DisplayName && x.IsDeviceActive == y.IsDeviceActive && x.IsLastBleDeviceOpened == y.IsLastBleDeviceOpened));

            /// <summary>
            /// Hashing by device alone stays consistent, since equality under this comparer implies
            /// equal devices.
            /// </summary>
            public int GetHashCode(DeviceInfo obj) => obj?.GetHashCode() ?? 0;
        }

        /// <summary>The device used last (<paramref name="mcu"/>) and the BLE device opened last, from the settings.</summary>
        public static void From(IRootDetectorSettings settings, out DeviceInfo mcu, out DeviceInfo ble)
        {
            // Null settings give null for both outputs; the BLE entry is flagged as the last one
            // opened.
            ble = string.IsNullOrEmpty(settings?.LastBleDeviceAddress)
                ? null
                : new DeviceInfo(true, settings.LastBleDeviceAddress, settings.LastBleDeviceName) { IsLastBleDeviceOpened = true };
            // When the last device was BLE, mcu is the same instance as ble, so a flag set on one
            // shows on the other; both are null if no address was saved.
            mcu = settings?.IsLastDeviceBle == true
                ? ble
                : string.IsNullOrEmpty(settings?.LastSerialPortName) ? null : new DeviceInfo(false, settings.LastSerialPortName, null);
        }

        public void SaveLastDeviceUsedTo(IRootDetectorSettings settings)
        {
            settings.IsLastDeviceBle = IsBle;
            if (IsBle)
            {
                // A serial port, in the other branch, leaves the saved BLE address in place, so
                // From can still return it as ble.
                IsLastBleDeviceOpened = true;
                settings.LastBleDeviceAddress = BleAddress;
                settings.LastBleDeviceName = DisplayName;
            }
            else
            {
                settings.LastSerialPortName = PortName;
            }
        }
    }
}

/*
 * Lists the serial ports of the system and marks those that are Bluetooth Classic serial ports.
 * FindQuick takes the port names from the runtime, without duplicates and sorted;
 * BluetoothSerialPortInfo.FindPorts reads the Bluetooth port bindings from the Windows registry.
 * Merge combines both lists, keeping the order of the first and giving each matched port its
 * formatted Bluetooth address as display name.
 */
using System;
using System.Globalization;
using System.Linq;
using Microsoft.Win32;

namespace SerialCommunication
{
    /// <summary>
    /// Built only by FindQuick and Merge, so a port without a Bluetooth address always has
    /// DisplayName equal to PortName.
    /// </summary>
    public class SerialPortInfo
    {
        private SerialPortInfo(string portName, string displayName, ulong? bluetoothAddress64)
        {
            PortName = portName;
            DisplayName = displayName;
            BluetoothAddress64 = bluetoothAddress64;
        }

        public string PortName { get; }

        public string DisplayName { get; }

        /// <summary>The Bluetooth device behind a Bluetooth serial port, else null.</summary>
        public ulong? BluetoothAddress64 { get; }

        /// <summary>The serial ports of the system, without asking any device.</summary>
        public static SerialPortInfo[] FindQuick()
        {
            // Distinct and OrderBy both ignore case, so "COM3" and "com3" count once; sorting is
            // by text, so "COM10" comes before "COM2".
            return System.IO.Ports.SerialPort.GetPortNames()
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
                .Select(name => new SerialPortInfo(name, name, null))
                .ToArray();
        }

        /// <summary>Marks the ports that are Bluetooth serial ports (<paramref name="btPorts"/> may be null).</summary>
        public static SerialPortInfo[] Merge(SerialPortInfo[] comPorts, BluetoothSerialPortInfo[] btPorts)
        {
            // The result has the same length and order as comPorts; ports not found in btPorts are
            // kept as the same instances.
            return comPorts.Select(port =>
            {
                // Port names match ignoring case; if a name occurs more than once in btPorts, the
                // first entry wins.
                var btPort = btPorts?.FirstOrDefault(bt => string.Equals(bt.PortName, port.PortName, StringComparison.OrdinalIgnoreCase));
                return btPort == null
                    ? port
                    : new SerialPortInfo(port.PortName, "Bluetooth " + Zennorio.Bluetooth.BluetoothDeviceBase.FormatAddress(btPort.BluetoothAddress64), btPort.BluetoothAddress64);
            }).ToArray();
        }
    }

    /// <summary>
    /// A Bluetooth Classic serial port (Serial Port Profile) as Windows registers it.
    /// </summary>
    public class BluetoothSerialPortInfo
    {
        private const string SerialPortServiceClass = "{00001101-0000-1000-8000-00805f9b34fb}";

        private BluetoothSerialPortInfo(string portName, ulong bluetoothAddress64)
        {
            PortName = portName;
            BluetoothAddress64 = bluetoothAddress64;
        }

        public string PortName { get; }

        public ulong BluetoothAddress64 { get; }

        /// <summary>
        /// Walks HKLM\SYSTEM\CurrentControlSet\Enum\BTHENUM: each Serial Port Profile instance has its port
        /// name under "Device Parameters" and the device address in its name ("…&amp;001122334455_C00000000").
        /// </summary>
        public static BluetoothSerialPortInfo[] FindPorts()
        {
            using (var bthEnum = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\BTHENUM"))
            {
                // Without this key the result is empty rather than an exception.
                if (bthEnum == null)
                    return new BluetoothSerialPortInfo[0];

                // Only service keys whose names begin with the Serial Port Profile class are
                // walked; each instance below them yields one entry or null, and the nulls are
                // dropped.
                return bthEnum.GetSubKeyNames()
                    .Where(service => service.StartsWith(SerialPortServiceClass, StringComparison.OrdinalIgnoreCase))
                    .SelectMany(service =>
                    {
                        // ToArray reads the instances while serviceKey is still open; a lazy
                        // Select would run only after the using had disposed it.
                        using (var serviceKey = bthEnum.OpenSubKey(service))
                            return serviceKey?.GetSubKeyNames().Select(instance => TryRead(serviceKey, instance)).ToArray()
                                ?? new BluetoothSerialPortInfo[0];
                    })
                    .Where(port => port != null)
                    .ToArray();
            }
        }

        private static BluetoothSerialPortInfo TryRead(RegistryKey serviceKey, string instance)
        {
            using (var parameters = serviceKey.OpenSubKey(instance + @"\Device Parameters"))
            {
                string portName = parameters?.GetValue("PortName") as string;
                // Takes the text after the last '&' up to the first '_'; a name without '&' is
                // used whole. Example: "…&001122334455_C00000000" gives "001122334455", parsed as
                // hexadecimal.
                string addressHex = instance.Split('&').Last().Split('_')[0];
                // A missing PortName value, text that is not hexadecimal, or an address of zero
                // all yield null.
                if (string.IsNullOrEmpty(portName) ||
                    !ulong.TryParse(addressHex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out ulong address) ||
                    address == 0)
                    return null; // not bound to a device

                return new BluetoothSerialPortInfo(portName, address);
            }
        }
    }
}

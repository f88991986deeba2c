// Stand-in for WinRT's Windows.Devices.Bluetooth (Windows only): a listed BLE device connects, offers
// the Nordic UART service and, once its notify characteristic is subscribed, notifies the bytes
// appended to the ZENNORIO_BT_BLE_DATA file. It disconnects when it leaves the list or the radio goes off.
// Only the members Zennorio.Bluetooth calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;
using Windows.Foundation;

namespace Windows.Devices.Bluetooth
{
    public enum BluetoothConnectionStatus
    {
        Disconnected,
        Connected,
    }

    public static class BluetoothDevice
    {
        public static string GetDeviceSelectorFromPairingState(bool pairingState)
        {
            return $"System.Devices.Aep.ProtocolId:=\"{{{StandInBluetooth.ClassicProtocolId}}}\" AND " +
                $"System.Devices.Aep.IsPaired:=System.StructuredQueryType.Boolean#{(pairingState ? "True" : "False")}";
        }
    }

    public sealed class BluetoothLEDevice : IDisposable
    {
        /// <summary>
        /// A device in this stub starts Connected and never returns to Connected once the presence
        /// thread marks it Disconnected, so ConnectionStatusChanged fires at most once. A Windows
        /// BluetoothLEDevice can reconnect and raises the event on every change.
        /// </summary>
        private int status = (int)BluetoothConnectionStatus.Connected;
        private int isDisposed;

        private BluetoothLEDevice(ulong address, string name)
        {
            BluetoothAddress = address;
            Name = name;
            DeviceInformation = DeviceInformation.From(address, name, true, Array.Empty<string>());
            new Thread(WatchPresence) { IsBackground = true, Name = "StandIn BLE presence" }.Start();
        }

        public static IAsyncOperation<BluetoothLEDevice> FromBluetoothAddressAsync(ulong bluetoothAddress)
        {
            return new AsyncOperation<BluetoothLEDevice>(Task.Run(() =>
            {
                var listed = StandInBluetooth.Devices(true).Where(d => d.address == bluetoothAddress).ToArray();
                return listed.Length == 0 ? null : new BluetoothLEDevice(bluetoothAddress, listed[0].name);
            }));
        }

        public ulong BluetoothAddress { get; }

        public string Name { get; }

        public DeviceInformation DeviceInformation { get; }

        public BluetoothConnectionStatus ConnectionStatus => (BluetoothConnectionStatus)Volatile.Read(ref status);

        public event TypedEventHandler<BluetoothLEDevice, object> ConnectionStatusChanged;

        internal bool IsDisposed => Volatile.Read(ref isDisposed) != 0;

        public IAsyncOperation<GattDeviceServicesResult> GetGattServicesForUuidAsync(Guid serviceUuid)
        {
            var services = new List<GattDeviceService>();
            if (serviceUuid == GattDeviceService.NordicUartServiceUuid && ConnectionStatus == BluetoothConnectionStatus.Connected)
            {
                services.Add(new GattDeviceService(this));
            }

            return new AsyncOperation<GattDeviceServicesResult>(Task.FromResult(new GattDeviceServicesResult(services)));
        }

        private void WatchPresence()
        {
            while (!IsDisposed)
            {
                Thread.Sleep(200);
                bool listed = StandInBluetooth.Devices(true).Any(d => d.address == BluetoothAddress);
                if (!listed && Interlocked.Exchange(ref status, (int)BluetoothConnectionStatus.Disconnected) == (int)BluetoothConnectionStatus.Connected)
                {
                    ConnectionStatusChanged?.Invoke(this, null);
                }
            }
        }

        public void Dispose()
        {
            Volatile.Write(ref isDisposed, 1);
            ConnectionStatusChanged = null;
        }
    }
}

namespace Windows.Devices.Bluetooth.GenericAttributeProfile
{
    public enum GattCommunicationStatus
    {
        Success,
        Unreachable,
    }

    public enum GattClientCharacteristicConfigurationDescriptorValue
    {
        None,
        Notify,
    }

    public class GattDeviceServicesResult
    {
        internal GattDeviceServicesResult(IReadOnlyList<GattDeviceService> services)
        {
            Services = services;
        }

        /// <summary>
        /// Status is fixed at Success here, even when the list is empty because the device is
        /// disconnected. Windows reports a failure status such as Unreachable instead.
        /// </summary>
        public GattCommunicationStatus Status => GattCommunicationStatus.Success;

        public IReadOnlyList<GattDeviceService> Services { get; }
    }

    public class GattCharacteristicsResult
    {
        internal GattCharacteristicsResult(IReadOnlyList<GattCharacteristic> characteristics)
        {
            Characteristics = characteristics;
        }

        public GattCommunicationStatus Status => GattCommunicationStatus.Success;

        public IReadOnlyList<GattCharacteristic> Characteristics { get; }
    }

    public sealed class GattDeviceService : IDisposable
    {
        internal static readonly Guid NordicUartServiceUuid = new Guid("6e400001-b5a3-f393-e0a9-e50e24dcca9e");
        internal static readonly Guid NordicUartTxCharacteristicUuid = new Guid("6e400003-b5a3-f393-e0a9-e50e24dcca9e");

        private readonly BluetoothLEDevice device;

        internal GattDeviceService(BluetoothLEDevice device)
        {
            this.device = device;
        }

        public IAsyncOperation<GattCharacteristicsResult> GetCharacteristicsForUuidAsync(Guid characteristicUuid)
        {
            var characteristics = new List<GattCharacteristic>();
            if (characteristicUuid == NordicUartTxCharacteristicUuid)
            {
                characteristics.Add(new GattCharacteristic(device));
            }

            return new AsyncOperation<GattCharacteristicsResult>(Task.FromResult(new GattCharacteristicsResult(characteristics)));
        }

        /// <summary>
        /// Dispose does nothing in this stub, whereas on Windows it releases the service and its
        /// GATT session.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class GattValueChangedEventArgs
    {
        internal GattValueChangedEventArgs(byte[] bytes)
        {
            CharacteristicValue = new Storage.Streams.Buffer(bytes);
            Timestamp = DateTimeOffset.Now;
        }

        public Storage.Streams.IBuffer CharacteristicValue { get; }

        public DateTimeOffset Timestamp { get; }
    }

    public class GattCharacteristic
    {
        private readonly BluetoothLEDevice device;
        private int isNotifying;

        internal GattCharacteristic(BluetoothLEDevice device)
        {
            this.device = device;
        }

        public event TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs> ValueChanged;

        public IAsyncOperation<GattCommunicationStatus> WriteClientCharacteristicConfigurationDescriptorAsync(
            GattClientCharacteristicConfigurationDescriptorValue clientCharacteristicConfigurationDescriptorValue)
        {
            var result = device.ConnectionStatus == BluetoothConnectionStatus.Connected
                ? GattCommunicationStatus.Success
                : GattCommunicationStatus.Unreachable;
            bool notify = clientCharacteristicConfigurationDescriptorValue == GattClientCharacteristicConfigurationDescriptorValue.Notify;
            if (result == GattCommunicationStatus.Success && notify && Interlocked.Exchange(ref isNotifying, 1) == 0)
            {
                string path = StandInBluetooth.BleDataPath;
                long start = File.Exists(path) ? new FileInfo(path).Length : 0; // bytes appended from now on are notified
                if (!string.IsNullOrEmpty(path))
                    new Thread(() => NotifyAppendedBytes(path, start)) { IsBackground = true, Name = "StandIn BLE notify" }.Start();
            }
            else if (!notify)
            {
                Volatile.Write(ref isNotifying, 0);
            }

            return new AsyncOperation<GattCommunicationStatus>(Task.FromResult(result));
        }

        private bool IsNotifying => Volatile.Read(ref isNotifying) != 0 && !device.IsDisposed &&
            device.ConnectionStatus == BluetoothConnectionStatus.Connected;

        /// <param name="start">Where the appended bytes start (a pipe can't seek: all it delivers is new).</param>
        private void NotifyAppendedBytes(string path, long start)
        {
            using (var stream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.Read, FileShare.ReadWrite))
            {
                if (stream.CanSeek)
                {
                    stream.Seek(start, SeekOrigin.Begin);
                }

                var buffer = new byte[20]; // one BLE notification carries at most 20 bytes by default
                while (IsNotifying)
                {
                    int count = stream.Read(buffer, 0, buffer.Length);
                    if (count <= 0)
                    {
                        Thread.Sleep(50);
                        continue;
                    }

                    ValueChanged?.Invoke(this, new GattValueChangedEventArgs(buffer.Take(count).ToArray()));
                }
            }
        }
    }
}

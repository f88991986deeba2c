/*
 * Wraps a WinRT Bluetooth LE device in one of two forms. A device built from a search result holds
 * only its DeviceInformation and no connection. A device returned by ConnectAsync holds a
 * BluetoothLEDevice. Only the connected form can SubscribeAsync, which takes the first matching
 * GATT service and characteristic, hooks ValueChanged and then turns on notifications. Dispose
 * clears the base's PropertyChanged before it releases the subscribed service and the connection.
 */
using System;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;

namespace Zennorio.Bluetooth
{
    /// <summary>
    /// A Bluetooth LE device: found by a search, or connected with <see cref="ConnectAsync"/>.
    /// </summary>
    public class BleDevice : BluetoothDeviceBase
    {
        /// <summary>
        /// Null for devices built from a search result; DeviceName, IsConnected and
        /// BluetoothAddressString then fall back to the search data.
        /// </summary>
        private readonly BluetoothLEDevice connection;
        /// <summary>
        /// Kept only so OnDispose can release the service that SubscribeAsync opened.
        /// </summary>
        private GattDeviceService subscribedService;

        public BleDevice(DeviceInformation devInfo)
            : base(devInfo)
        {
        }

        private BleDevice(BluetoothLEDevice connectedDevice)
            : base(connectedDevice.DeviceInformation)
        {
            connection = connectedDevice;
            // Forwards WinRT connection changes, so listeners of PropertyChanged learn when
            // IsConnected flips.
            connection.ConnectionStatusChanged += (sender, args) => RaisePropertyChanged(nameof(IsConnected));
        }

        /// <summary>The name the connected device reports, else the name it was found with.</summary>
        public string DeviceName => connection?.Name ?? Name;

        public bool IsConnected => connection?.ConnectionStatus == BluetoothConnectionStatus.Connected;

        /// <summary>
        /// The connected form formats the numeric address; for example 0xAABBCCDDEEFF gives
        /// "AA:BB:CC:DD:EE:FF".
        /// </summary>
        public override string BluetoothAddressString =>
            connection != null ? FormatAddress(connection.BluetoothAddress) : base.BluetoothAddressString;

        /// <summary>Connects to the device with the given address ("AA:BB:CC:DD:EE:FF").</summary>
        public static async Task<BleDevice> ConnectAsync(string address)
        {
            // An empty address parses to 0; a null result means no device answered and is turned
            // into a BluetoothException.
            BluetoothLEDevice connectedDevice = await BluetoothLEDevice.FromBluetoothAddressAsync(ParseAddress(address)).AsTask();
            if (connectedDevice == null)
                throw new BluetoothException($"BLE device {address} not found!", null);

            return new BleDevice(connectedDevice);
        }

        /// <summary>
        /// Subscribes to the notifications of a characteristic; each one is handed to <paramref name="onNotify"/>.
        /// </summary>
        public async Task<IBleCharacteristic> SubscribeAsync(Guid serviceUuid, Guid characteristicUuid,
            Action<IBleCharacteristic, DateTimeOffset, IBleValue> onNotify)
        {
            ThrowIfDisposed();
            if (connection == null)
                throw new InvalidOperationException("Not connected!");

            GattDeviceServicesResult services = await connection.GetGattServicesForUuidAsync(serviceUuid).AsTask();
            // A Success status with an empty list also counts as not found; only the first service
            // returned is used.
            if (services.Status != GattCommunicationStatus.Success || services.Services.Count == 0)
                throw new BluetoothException($"GATT service {serviceUuid} not found ({services.Status})!", null);

            subscribedService = services.Services[0];
            GattCharacteristicsResult characteristics = await subscribedService.GetCharacteristicsForUuidAsync(characteristicUuid).AsTask();
            if (characteristics.Status != GattCommunicationStatus.Success || characteristics.Characteristics.Count == 0)
                throw new BluetoothException($"GATT characteristic {characteristicUuid} not found ({characteristics.Status})!", null);

            var characteristic = new BleCharacteristic(characteristics.Characteristics[0]);
            // The handler is attached before notifications are enabled, so a value sent right
            // after the descriptor write is not lost; each notification copies the buffer into a
            // new byte array.
            characteristic.Gatt.ValueChanged += (sender, args) =>
                onNotify(characteristic, args.Timestamp, new BleValue(args.CharacteristicValue.ToArray()));

            // Writing Notify to the client configuration descriptor is what asks the device to
            // start sending; without it ValueChanged never fires.
            GattCommunicationStatus status = await characteristic.Gatt.WriteClientCharacteristicConfigurationDescriptorAsync(
                GattClientCharacteristicConfigurationDescriptorValue.Notify).AsTask();
            if (status != GattCommunicationStatus.Success)
                throw new BluetoothException($"Failed to subscribe to GATT characteristic {characteristicUuid} ({status})!", null);

            return characteristic;
        }

        protected override void OnDispose()
        {
            // PropertyChanged is cleared first, so a ConnectionStatusChanged raised while the
            // connection closes reaches no one.
            base.OnDispose();
            subscribedService?.Dispose();
            connection?.Dispose();
        }

        private class BleCharacteristic : IBleCharacteristic
        {
            internal BleCharacteristic(GattCharacteristic gatt)
            {
                Gatt = gatt;
            }

            internal GattCharacteristic Gatt { get; }
        }

        private class BleValue : IBleValue
        {
            internal BleValue(byte[] bytes)
            {
                Bytes = bytes;
            }

            public byte[] Bytes { get; }
        }
    }
}

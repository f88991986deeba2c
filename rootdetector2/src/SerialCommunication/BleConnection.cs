/*
 * Adapts a ReliableBleConnectionManager to ISerialConnection. Open builds a manager for
 * DeviceAddress, forwards its logs and status, decodes its notifications as UTF-8 text and starts
 * it; Close stops and disposes it. The manager field is the only state, with null meaning closed.
 * It is swapped with Volatile and Interlocked, so a change made on one thread is seen on the
 * others.
 */
using System;
using System.Text;
using System.Threading;
using rootdetector2;
using Zennorio.Bluetooth;
using Zennorio.Log;

namespace SerialCommunication
{
    /// <summary>
    /// A BLE device that notifies text, kept connected by a <see cref="ReliableBleConnectionManager"/>.
    /// </summary>
    public class BleConnection : ISerialConnection
    {
        private ReliableBleConnectionManager manager;

        public string DeviceAddress { get; set; }

        public bool IsOpen => Volatile.Read(ref manager) != null;

        public event DataReceiveCallback DataReceived;

        public event EventHandler<SerialDeviceStatus> StatusChanged;

        public void Open()
        {
            if (string.IsNullOrEmpty(DeviceAddress))
                throw new InvalidOperationException("No BLE device address given!");

            // Any running manager is closed first, so calling Open again restarts the connection
            // with the current address.
            Close();
            var newManager = ReliableBleConnectionManager.From(new BleConnectionConfig
            {
                DeviceConnectOption = BleConnectionConfig.ConnectOption.ConnectIfAddressEqualsDesired,
                DeviceAddress = DeviceAddress,
                LogPrefix = "[BLE]",
            });
            newManager.DebugLog += (message, exception, file, member, line) => FLog.Debug(message, exception, file, member, line);
            newManager.ErrorLog += (message, exception, file, member, line) => FLog.Error(message, exception, file, member, line);
            newManager.StatusChanged += status => StatusChanged?.Invoke(this, ToSerialDeviceStatus(status));
            // One decoder serves all notifications of this manager, so a UTF-8 character split
            // across two packets is held until its last byte arrives.
            var decoder = Encoding.UTF8.GetDecoder();
            newManager.Notify += (timestamp, value) =>
            {
                var chars = new char[decoder.GetCharCount(value.Bytes, 0, value.Bytes.Length)];
                decoder.GetChars(value.Bytes, 0, value.Bytes.Length, chars, 0);
                DataReceived?.Invoke(new string(chars));
            };

            // The manager is published before Start, so IsOpen is already true when the first
            // status and data events arrive.
            Volatile.Write(ref manager, newManager);
            newManager.Start();
        }

        public void Close()
        {
            // Exchange lets only one caller take the manager; a second Close sees null and
            // returns.
            var closing = Interlocked.Exchange(ref manager, null);
            if (closing == null)
                return;

            StatusChanged?.Invoke(this, SerialDeviceStatus.Closing);
            closing.Stop();
            closing.Dispose();
        }

        private static SerialDeviceStatus ToSerialDeviceStatus(BtManagerStatus status)
        {
            // Searching and Connecting both map to Connecting; any status not listed maps to
            // Closed.
            switch (status)
            {
                case BtManagerStatus.NoBluetooth: return SerialDeviceStatus.WaitingForBluetooth;
                case BtManagerStatus.Searching:
                case BtManagerStatus.Connecting: return SerialDeviceStatus.Connecting;
                case BtManagerStatus.Reachable: return SerialDeviceStatus.Opened;
                default: return SerialDeviceStatus.Closed;
            }
        }
    }
}

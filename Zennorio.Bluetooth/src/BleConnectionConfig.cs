using System;

namespace Zennorio.Bluetooth
{
    /// <summary>
    /// What a <see cref="ReliableBleConnectionManager"/> connects to and how.
    /// </summary>
    public class BleConnectionConfig
    {
        /// <summary>
        /// Decides which found device a ReliableBleConnectionManager may connect to.
        /// </summary>
        public enum ConnectOption
        {
            /// <summary>Connect only to <see cref="DeviceAddress"/>.</summary>
            ConnectIfAddressEqualsDesired,
            /// <summary>Connect to the first device found for which <see cref="DeviceSearchMatch"/> is true.</summary>
            ConnectIfMatchesSearchDelegate,
        }

        /// <summary>The Nordic UART service, and its TX characteristic on which the device notifies its data.</summary>
        public static readonly Guid NordicUartServiceUuid = new Guid("6e400001-b5a3-f393-e0a9-e50e24dcca9e");
        public static readonly Guid NordicUartNotifyCharacteristicUuid = new Guid("6e400003-b5a3-f393-e0a9-e50e24dcca9e");

        /// <summary>
        /// Left unset, this is ConnectIfAddressEqualsDesired, the enum's first member.
        /// </summary>
        public ConnectOption DeviceConnectOption { get; set; }

        /// <summary>"AA:BB:CC:DD:EE:FF", compared case-insensitively.</summary>
        public string DeviceAddress { get; set; }

        /// <summary>
        /// Receives each search result; returning true selects that device (see
        /// ConnectIfMatchesSearchDelegate).
        /// </summary>
        public Func<IBleSearchResultItem, bool> DeviceSearchMatch { get; set; }

        /// <summary>Starts every log message.</summary>
        public string LogPrefix { get; set; } = "[BLE]";

        /// <summary>Reconnect when no notification arrives for this long. Zero: never.</summary>
        public TimeSpan NoDataTimeout { get; set; } = TimeSpan.Zero;

        /// <summary>Switch the radio off and on every minute while searching or connecting without success.</summary>
        public bool EnableBtRadioCycling { get; set; }

        /// <summary>
        /// The characteristic is looked up inside this service, so when changing to another
        /// service, change NotifyCharacteristicUuid to one of its characteristics too.
        /// </summary>
        public Guid ServiceUuid { get; set; } = NordicUartServiceUuid;

        public Guid NotifyCharacteristicUuid { get; set; } = NordicUartNotifyCharacteristicUuid;
    }

    public enum BtManagerStatus
    {
        Dormant,
        NoBluetooth,
        Searching,
        Connecting,
        Reachable,
    }

    public interface IReliableBleConnectionManager : IDisposable
    {
        bool IsDisposed { get; }
        BtManagerStatus Status { get; }
        bool IsReachable { get; }
        (string address, string name) LastDeviceInfo { get; }

        void Start();
        void Stop();

        event Action<string, Exception, string, string, int> DebugLog;
        event Action<string, Exception, string, string, int> ErrorLog;
        event Action<BtManagerStatus> StatusChanged;
        /// <summary>
        /// Carries the notification's timestamp and its payload.
        /// </summary>
        event Action<DateTimeOffset, IBleValue> Notify;
        event Action LastDeviceInfoChanged;
    }

    /// <summary>A GATT characteristic with notifications.</summary>
    public interface IBleCharacteristic
    {
    }

    /// <summary>The payload of one notification.</summary>
    public interface IBleValue
    {
        byte[] Bytes { get; }
    }
}

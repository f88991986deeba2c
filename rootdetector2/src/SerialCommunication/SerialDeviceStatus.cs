using System;
using rootdetector2;

namespace SerialCommunication
{
    public enum SerialDeviceStatus
    {
        /// <summary>Initial value only: never raised.</summary>
        Offline,
        Closed,
        WaitingForBluetooth,
        Connecting,
        Opened,
        Closing,
    }

    public delegate void NumberReceivedCallback(int number);

    /// <summary>
    /// A connection to the measuring device: a serial port or a BLE device, which sends text.
    /// </summary>
    public interface ISerialConnection
    {
        bool IsOpen { get; }

        /// <summary>Throws on failure.</summary>
        void Open();

        void Close();

        /// <summary>Raised with each piece of text received (not split into lines).</summary>
        event DataReceiveCallback DataReceived;

        /// <summary>
        /// SerialPortConnection raises Opened, then Closing and Closed; BleConnection raises
        /// Closing on Close and maps the manager's states otherwise.
        /// </summary>
        event EventHandler<SerialDeviceStatus> StatusChanged;
    }
}

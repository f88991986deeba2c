namespace rootdetector2
{
    /// <summary>
    /// The settings kept in rootdetector2.ini (Config.Net: each get and set reads or writes the file).
    /// </summary>
    public interface IRootDetectorSettings
    {
        /// <summary>Culture name, e.g. "hu".</summary>
        string Language { get; set; }

        /// <summary>"isMaximized,x,y,width,height"</summary>
        string MainWindowRect { get; set; }

        /// <summary>"isMaximized,x,y,width,height"</summary>
        string RingWindowRect { get; set; }

        /// <summary>
        /// The settings object is passed to DeviceInfo.From on load; that yields the serial and BLE
        /// devices to preselect.
        /// </summary>
        bool IsLastDeviceBle { get; set; }

        string LastSerialPortName { get; set; }

        string LastBleDeviceAddress { get; set; }

        string LastBleDeviceName { get; set; }
    }
}

/*
 * Owns one serial-port connection and one BLE connection, of which only the one selected by IsBle
 * counts as current, and passes that connection's incoming text and status changes on to the rest
 * of the program. Incoming text goes to dataReceiveCallback and, like every other displayed
 * message, is logged with non-printable characters escaped and appended in a type-specific color
 * to an optional RichTextBox. TryOpenPort closes the old connection, switches type, opens the
 * chosen device and stops both device searches, while TryClosePort closes the connection and
 * restarts them. Device lists join local COM ports, flagged active when the Bluetooth Classic
 * search has seen their address, with the latest BLE search results, and DevicesChanged fires when
 * either search reports. Shared fields are read and swapped through Interlocked calls rather than
 * locks.
 */
using Zennorio.Bluetooth.Reflection;
using Zennorio.Log;
using Zennorio.Utils;
using Zennorio.WinForms.Utils;
using SerialCommunication;
using System;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using static Zennorio.Bluetooth.Reflection.Win32BtClassicDeviceSearchThread;
using static rootdetector2.MainForm;

namespace rootdetector2
{
    internal class CommunicationManager
    {
        /// <summary>
        /// Values double as indexes into MessageColor, so their order must match it: Incoming blue,
        /// Outgoing green, Normal black, Warning orange, Error red; a new value without a matching
        /// color would fail inside the display callback.
        /// </summary>
        public enum MessageType
        {
            Incoming = 0,
            Outgoing = 1,
            Normal = 2,
            Warning = 3,
            Error = 4,
        }

        public SerialPortConnection LastSerialPort { get; } = new SerialPortConnection();
        public BleConnection LastBle { get; } = new BleConnection();


        public IRootDetectorSettings settings;
        public RichTextBox DisplayWindow {get;set;}

        /// <summary>
        /// Stored as an int so it can be read and swapped atomically; the getter's CompareExchange
        /// with 0,0 only ever writes 0 over 0, so it is a pure read.
        /// </summary>
        public bool IsBle { 
            get => Interlocked.CompareExchange(ref _isBle, 0, 0) == 1;
            set 
            {
                // Captured before the swap, because afterwards CurrentSerialConnection already
                // points at the other connection and the one being left would not be closed.
                var curConn = CurrentSerialConnection;

                int originalIsBleValue = Interlocked.Exchange(ref _isBle, value ? 1 : 0);
                // Exchange returns the previous value, so assigning the value it already has
                // neither closes nor changes anything.
                if (originalIsBleValue == (value ? 1 : 0))
                    return; // no change

                curConn.Close();
            }
        }
        int _isBle = 0;
        
        public ISerialConnection CurrentSerialConnection => (IsBle) ? LastBle : LastSerialPort;
        Color[] MessageColor = new Color[]{Color.Blue, Color.Green, Color.Black, Color.Orange, Color.Red };
        /// <summary>
        /// Built lazily from the window's selection font on the first message, then reused for
        /// every later message.
        /// </summary>
        Font displayBoldFont; // one for all messages (UI thread only)

        public CommunicationManager()
        {
            DisplayWindow = null;
            InitializeSerialConnection();
        }

        void InitializeSerialConnection()
        {
            // Each handler passes its own connection along so OnDataReceived can tell which
            // connection the text came from.
            LastSerialPort.DataReceived += (string msg) => OnDataReceived(LastSerialPort, msg);
            LastBle.DataReceived += (string msg) => OnDataReceived(LastBle, msg);

            LastSerialPort.StatusChanged += SerialPort_StatusChanged;
            LastBle.StatusChanged += Ble_StatusChanged;
        }

        void OnDataReceived(ISerialConnection source, string msg)
        {
            if (string.IsNullOrEmpty(msg))
                return;

            bool bSourceIsBle = source == LastBle;
            // Text from the connection that is not current is dropped, for example BLE data that
            // arrives after switching to a serial port.
            if (IsBle != bSourceIsBle)
                return;

            // Invoked without a null check, so a callback has to be assigned before any connection
            // delivers data.
            dataReceiveCallback(msg);
            // No newline is added because incoming text is shown exactly as it arrives, chunks
            // included.
            DisplayData(MessageType.Incoming, msg, addNewLine: false);
        }

        public Action<string> dataReceiveCallback;
        public bool IsDisposed => LastSerialPort.IsDisposed;
        internal SerialDeviceStatus LastStatus => (SerialDeviceStatus)Interlocked.CompareExchange(ref _lastStatus, 0, 0);
        int _lastStatus = (int)SerialDeviceStatus.Offline;

        internal event Action<SerialDeviceStatus> StatusChanged;
        internal void RaiseStatusChanged(SerialDeviceStatus newStatus, string source)
        {
            // Exchange stores the new status and returns the old one, so repeated reports of the
            // same status raise StatusChanged only once; the source text only goes to the log.
            var oldStatus = (SerialDeviceStatus)Interlocked.Exchange(ref _lastStatus, (int)newStatus);
            if (newStatus != oldStatus)
            {
                FLog.Debug($"Serial device status changed: {oldStatus} --> {newStatus} (source: {source})");
                StatusChanged?.Invoke(newStatus);
            }
        }

        private void SerialPort_StatusChanged(object sender, SerialDeviceStatus newSerialPortStatus)
        {
            if (IsDisposed)
                return;

            // Status reports from the connection that is not current are ignored, so StatusChanged
            // always describes the active connection.
            if (CurrentSerialConnection == LastSerialPort)
                RaiseStatusChanged(newSerialPortStatus, $"{nameof(LastSerialPort)}.{nameof(StatusChanged)}");
        }

        private void Ble_StatusChanged(object sender, SerialDeviceStatus newBleStatus)
        {
            if (IsDisposed)
                return;

            if (CurrentSerialConnection == LastBle)
                RaiseStatusChanged(newBleStatus, $"{nameof(LastBle)}.{nameof(StatusChanged)}");
        }

        [STAThread]
        void DisplayData(MessageType type, string msg, bool addNewLine = true)
        {
            // Copied once so the null check and the UI callback use the same window even if
            // DisplayWindow is reassigned meanwhile; logging happens first and runs even with no
            // window.
            var displayWnd = this.DisplayWindow;

            switch (type)
            {
                case MessageType.Error:
                    FLog.Error("[Logs] "+EscapeToAscii(msg));
                    break;
                case MessageType.Warning:
                    FLog.Warn("[Logs] "+EscapeToAscii(msg));
                    break;
                default:
                    FLog.Debug($"[Logs] {type}: {EscapeToAscii(msg)}");
                    break;
            }

            if (displayWnd == null)
                return;

            displayWnd.TryInvoke(() =>
            {
                try
                {
                    displayWnd.SelectedText = string.Empty;
                    displayWnd.SelectionFont = displayBoldFont ?? (displayBoldFont = new Font(displayWnd.SelectionFont, FontStyle.Bold));
                    // Picks the color by enum value, e.g. Warning (3) gives MessageColor[3],
                    // orange.
                    displayWnd.SelectionColor = MessageColor[(int)type];

                    if (addNewLine)
                        msg += "\n";

                    displayWnd.AppendText(msg);
                    displayWnd.ScrollToCaret();
                }
                catch (Exception ex)
                {
                    HandleException(ex);
                }
            }, false);
        }

        /// <summary>
        /// Keeps printable ASCII and writes every other character, plus the double quote, as \x
        /// followed by its hex code, e.g. a"b plus a carriage return becomes a\x22b\x0D; a
        /// character above 0xFF gets more than two digits.
        /// </summary>
        static string EscapeToAscii(string raw)
        {
            StringBuilder sb = new StringBuilder();

            foreach (var ch in raw)
                AppendCharacter(sb, ch, ShouldEscapeCharacter(ch));

            return sb.ToString();
        }

        static bool ShouldEscapeCharacter(char ch) => ch == '"' || IsPrintableAscii(ch) == false;

        /// <summary>
        /// The inclusive range from space (0x20) to tilde (0x7E).
        /// </summary>
        static bool IsPrintableAscii(char ch) => (' ' <= ch && ch <= '~');

        static void AppendCharacter(StringBuilder sb, char ch, bool shouldEscape)
        {
            if (shouldEscape)
            {
                sb.Append("\\x");
                sb.Append(((int)ch).ToString("X2", CultureInfo.InvariantCulture));
            }
            else
            {
                sb.Append(ch);
            }
        }

        /// <summary>
        /// Returns true once the device is open, even if saving it to settings fails; any failure
        /// before that is logged, shown in red and gives false.
        /// </summary>
        public bool TryOpenPort(DeviceInfo device)
        {
            try
            {
                var previousConnection = CurrentSerialConnection;
                // Covers reopening on the same connection type, where the IsBle setter would not
                // close anything.
                if (previousConnection.IsOpen)
                    previousConnection.Close();

                IsBle = device.IsBle;
                var connection = CurrentSerialConnection;

                // The address or port name is set only after switching, on the connection that is
                // now current.
                if (device.IsBle)
                    LastBle.DeviceAddress = device.BleAddress;
                else
                    LastSerialPort.PortName = device.PortName;

                connection.Open();
                DisplayData(MessageType.Normal, ((IsBle) ? "Bluetooth" : "Port") + " opened at " + DateTime.Now.ToString());

                try
                {
                    if (this.settings != null)
                        device.SaveLastDeviceUsedTo(this.settings);
                }
                catch (Exception ex)
                {
                    FLog.Warn("Failed to write to settings file!", ex);
                }

                // Both searches stop once a device is open, and TryClosePort starts them again.
                TryStopBleSearch(); // no point in searching for ble devices while not using one...
                TryStopBtClassicSearch();

                AfterOpenSuccess?.Invoke(device);
                return true;
            }
            catch (Exception ex)
            {
                FLog.Error("Failed to open serial device!", ex);
                DisplayData(MessageType.Error, ex.Message);
                return false;
            }

        }

        internal event Action<DeviceInfo> AfterOpenSuccess;

        public void TryClosePort()
        {
            try
            {
                var connection = CurrentSerialConnection;
                // Returns straight out of the method, so closing an already closed connection does
                // not restart the searches.
                if (connection.IsOpen == false)
                    return;

                connection.Close();
                DisplayData(MessageType.Normal, ((IsBle) ? "Bluetooth" : "Port") + " closed at " + DateTime.Now.ToString());
            }
            catch (Exception ex)
            {
                FLog.Error("Failed to close serial device!", ex);
                DisplayData(MessageType.Error, ex.Message);
            }

            // Reached after a successful close and also after a failed one.
            TryStartBleSearch();
            TryStartBtClassicSearch();
        }

        internal DeviceInfo[] GetAvailableDevices()
        {
            // A BLE search that has not reported yet yields an empty list instead of null.
            DeviceInfo[] lastBle = Interlocked.CompareExchange(ref lastBleDevicesSeen, null, null)
                                ?? new DeviceInfo[] { };
            var activeComPorts = LatestBtClassicDevicesFound;

            var comPorts = GetComPorts().Select((port) => {
                // A port without a Bluetooth address is never marked active; one with an address
                // is active only if the latest Classic search found that same address.
                bool deviceIsActive = (port.BluetoothAddress64 != null)
                                      && activeComPorts.Any((sr) => sr.BluetoothAddressUInt64 == port.BluetoothAddress64.Value);

                return new DeviceInfo(
                    false,
                    port.PortName,
                    port.DisplayName
                )
                {
                    IsDeviceActive = deviceIsActive
                };
                }).ToArray();

            // COM ports first, then BLE devices
            return comPorts
                     .Concat(lastBle)
                     .ToArray();
        }

        internal void TryStartBleSearch()
        {
            try
            {
                // Calling this while a search runs does nothing, so the radio check is not started
                // twice.
                if (BleDeviceSearch.IsSearching)
                    return;

                BleDeviceSearch.BleDevicesAvailable = OnBleSearchResultsAvailable;
                BleDeviceSearch.Start();
                BluetoothRadioCheck.Start();
            }
            catch(Exception ex)
            {
                FLog.Error("Failed to start BLE search!", ex);
                DisplayData(MessageType.Error, ex.Message);
            }
        }

        private void TryStopBleSearch()
        {
            try
            {
                if (BleDeviceSearch.IsSearching == false)
                    return;

                // The callback is detached before stopping so results arriving during the stop are
                // not handled.
                BleDeviceSearch.BleDevicesAvailable = null;
                BleDeviceSearch.Stop();
                BluetoothRadioCheck.Stop();
            }
            catch (Exception ex)
            {
                FLog.Error("Failed to stop BLE search!", ex);
                DisplayData(MessageType.Error, ex.Message);
            }
        }

        DeviceInfo[] lastBleDevicesSeen;

        private void OnBleSearchResultsAvailable(DeviceInfo[] newBleDevices)
        {
            if (IsDisposed)
                return;

            // The new list is stored first, then compared with the old one member by member, with
            // null treated as empty; the same devices in the same order raise nothing, while a
            // reordering does.
            var oldSearchResults = Interlocked.Exchange(ref lastBleDevicesSeen, newBleDevices);
            if (
                (oldSearchResults ?? new DeviceInfo[] { })
                    .SequenceEqual(
                       (newBleDevices ?? new DeviceInfo[] { }), DeviceInfo.AllMembersEqualComparer.Default
                    )
                    == false
            )
                DevicesChanged?.Invoke();
        }

        

        internal event Action DevicesChanged;


        Win32BtClassicDeviceSearchThread btClassicSearchThread;

        /// <summary>
        /// Empty while no Classic search thread exists, which leaves every COM port inactive.
        /// </summary>
        SearchResult[] LatestBtClassicDevicesFound =>
            Interlocked.CompareExchange(ref btClassicSearchThread, null, null)?.LastSearchResult
            ?? new SearchResult[] { };

        internal void TryStartBtClassicSearch()
        {
            try
            {
                // The new thread is published before BeginStop is called on the one it replaces,
                // so the field is never empty during a restart.
                var newSearchThread = Win32BtClassicDeviceSearchThread.StartNew( ThreadPriority.Lowest );
                var oldBtClassicSearchThread = Interlocked.Exchange( ref btClassicSearchThread, newSearchThread );
                oldBtClassicSearchThread?.BeginStop();

                newSearchThread.Update += OnBtClassicDeviceSearchUpdate;
            }
            catch (Exception ex)
            {
                FLog.Error("Failed to start Bt. Classic search!", ex);
                DisplayData(MessageType.Error, ex.Message);
            }
        }

        void TryStopBtClassicSearch()
        {
            try
            {
                // Clearing the field makes LatestBtClassicDevicesFound empty from then on.
                var searchThread = Interlocked.Exchange(ref btClassicSearchThread, null);
                searchThread?.BeginStop();
            }
            catch (Exception ex)
            {
                FLog.Error("Failed to stop Bt. Classic search!", ex);
                DisplayData(MessageType.Error, ex.Message);
            }
        }

        void OnBtClassicDeviceSearchUpdate(SearchResult[] newSearchResults)
        {
            if (IsDisposed)
                return;

            // Unlike the BLE path, every update raises DevicesChanged without comparing results.
            DevicesChanged?.Invoke();
        }

        static SerialPortInfo[] GetComPorts()
        {
            var comPorts = SerialPortInfo.FindQuick();
            
            BluetoothSerialPortInfo[] btPorts = null;
            try
            {
                // BluetoothSerialPortInfo.FindPorts() is susceptible to error
                // if our internal Registry-walking code is wrong / breaks.
                btPorts = BluetoothSerialPortInfo.FindPorts();
            }
            catch (Exception ex)
            {
                // On failure btPorts stays null and the plain COM port list is still passed to
                // Merge.
                FLog.Warn($"{nameof(BluetoothSerialPortInfo)}.{nameof(BluetoothSerialPortInfo.FindPorts)}() failed.", ex);
            }

            return SerialPortInfo.Merge(comPorts,btPorts);
        }

    }
}

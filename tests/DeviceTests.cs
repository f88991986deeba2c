/*
 * These facts check the serial side of the program against real pseudo-terminals and against pure
 * parsers. PtyPair starts socat to link two pseudo-terminals at chosen paths, so
 * SerialPortConnection opens one end while the fact writes device lines into the other. The bytes
 * flow through DataReceived into a ZennorioReader, whose callbacks put times and battery values
 * into blocking collections the fact waits on. Other facts check F3DMetadata parsing, DeviceInfo
 * equality and the device list from CommunicationManager, whose BLE part is set up here through
 * environment variables.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using SerialCommunication;
using Xunit;
using Zennorio.SerialPort.Zennorio3D;

namespace rootdetector2.Tests
{
    /// <summary>A socat pseudo-terminal pair: the program opens <see cref="PortPath"/>, the test writes to the device end.</summary>
    internal sealed class PtyPair : IDisposable
    {
        /// <summary>
        /// The socat process holds both links open until Dispose kills it.
        /// </summary>
        private readonly Process socat;

        internal PtyPair(string portPath)
        {
            PortPath = portPath;
            DevicePath = Path.Combine(TestDirs.NewTempDir(), "device");
            // raw and echo=0 on both sides pass bytes unchanged and without echo, so what Send
            // writes is exactly what the port reads; link= places symlinks at the given paths.
            socat = Process.Start(new ProcessStartInfo("socat", $"pty,raw,echo=0,link={PortPath} pty,raw,echo=0,link={DevicePath}") { UseShellExecute = false });
            // socat creates the links on its own schedule, so this waits up to 50 × 100 ms = 5 s
            // for both to exist and carries on without error if they never appear.
            for (int i = 0; i < 50 && !(File.Exists(PortPath) && File.Exists(DevicePath)); i++)
                Thread.Sleep(100);
        }

        internal string PortPath { get; }

        internal string DevicePath { get; }

        internal void Send(string text)
        {
            // The stream is opened for each call and disposed right after, so each Send's bytes
            // are written out before it returns.
            using (var device = new FileStream(DevicePath, FileMode.Open, FileAccess.Write, FileShare.ReadWrite))
            {
                var bytes = Encoding.ASCII.GetBytes(text);
                device.Write(bytes, 0, bytes.Length);
            }
        }

        public void Dispose()
        {
            socat.Kill();
            // WaitForExit lets the process end before Dispose returns, so a later fact does not
            // race the dying socat.
            socat.WaitForExit();
        }
    }

    public class DeviceTests
    {
        [Fact]
        public void Times_and_battery_arrive_from_a_serial_port()
        {
            var numbers = new BlockingCollection<int>();
            var batteries = new BlockingCollection<int>();
            // Numbers and battery values go to separate BlockingCollections, so each can be
            // awaited with its own timeout.
            var reader = new ZennorioReader(numbers.Add, metadata => batteries.Add(metadata.Battery));
            using (var pty = new PtyPair(Path.Combine(TestDirs.NewTempDir(), "ttyTEST")))
            {
                var connection = new SerialPortConnection { PortName = pty.PortPath };
                var statuses = new ConcurrentQueue<SerialDeviceStatus>();
                connection.StatusChanged += (sender, status) => statuses.Enqueue(status);
                // The reader's handler receives the raw data chunks, so splitting the stream into
                // lines is the reader's job.
                connection.DataReceived += reader.dataReceived;
                connection.Open();
                try
                {
                    // The second line is cut after "IN 01 000", and the 400 ms pause makes it
                    // likely to arrive as a separate chunk, so the reader must join the pieces
                    // into "IN 01 00005 05678".
                    pty.Send("IN 00 01234 00012\r\nIN 01 000");
                    Thread.Sleep(400);
                    pty.Send("05 05678\r\nIN 02 00003 00004\r\nIN 03 01000 02000\r\nF3D;BAT=84\r\n<f3d bat=\"79\"/>\r\nIN 04 00412 00001\r\n");

                    // Each take waits up to 5 s. Only three numbers are expected from the five IN
                    // lines, and Assert.Empty below checks that no further one arrived.
                    Assert.True(numbers.TryTake(out int first, 5000));
                    Assert.True(numbers.TryTake(out int second, 5000));
                    Assert.True(numbers.TryTake(out int third, 5000));
                    Assert.Equal(new[] { 1234, 5678, 412 }, new[] { first, second, third });
                    // One battery value comes from the F3D text line and one from the XML form of
                    // the metadata.
                    Assert.True(batteries.TryTake(out int battery, 5000));
                    Assert.True(batteries.TryTake(out int xmlBattery, 5000));
                    Assert.Equal(new[] { 84, 79 }, new[] { battery, xmlBattery });
                    Assert.Empty(numbers);
                }
                finally
                {
                    connection.Close();
                }

                // The queue keeps the order of the StatusChanged calls: Open reports only Opened,
                // and Close reports Closing then Closed.
                Assert.Equal(new[] { SerialDeviceStatus.Opened, SerialDeviceStatus.Closing, SerialDeviceStatus.Closed }, statuses.ToArray());
                Assert.False(connection.IsOpen);
            }
        }

        [Fact]
        public void Opening_a_missing_port_throws()
        {
            var connection = new SerialPortConnection { PortName = Path.Combine(TestDirs.NewTempDir(), "ttyMISSING") };
            // Any exception type is accepted; the connection must stay closed afterwards.
            Assert.ThrowsAny<Exception>(() => connection.Open());
            Assert.False(connection.IsOpen);
        }

        [Fact]
        public void Metadata_lines_are_parsed_in_both_forms_and_damaged_ones_rejected()
        {
            // HasLineStartMarker tells metadata lines from IN lines by their start.
            Assert.True(F3DMetadata.HasLineStartMarker("F3D;BAT=84"));
            Assert.False(F3DMetadata.HasLineStartMarker("IN 00 01234 00012"));
            // Extra fields such as FW are passed over; Battery comes from the BAT field.
            Assert.True(F3DMetadata.TryParse("F3D;FW=2;BAT=84", out var text, out _));
            Assert.Equal(84, text.Battery);
            Assert.True(F3DMetadata.TryParseXml("<f3d bat=\"79\"/>", out var xml, out _));
            Assert.Equal(79, xml.Battery);

            // A non-numeric value, a key without a value and a line without BAT all fail, leaving
            // the out value null and an error that quotes the line.
            foreach (var damaged in new[] { "F3D;BAT=8x", "F3D;BAT", "F3D;FW=2" })
            {
                Assert.False(F3DMetadata.TryParse(damaged, out var none, out string error));
                Assert.Null(none);
                Assert.Contains(damaged, error);
            }

            // The XML form lacks its closing "/>", so parsing fails with a non-empty message.
            Assert.False(F3DMetadata.TryParseXml("<f3d bat=\"79\"", out _, out string xmlError));
            Assert.False(string.IsNullOrEmpty(xmlError));
        }

        [Fact]
        public void Device_entries_are_equal_by_device_and_the_comparer_sees_every_member()
        {
            // For serial entries the port name decides equality, ignoring the display name and
            // IsDeviceActive. For BLE entries the address decides, regardless of letter case. A
            // BLE entry and a serial entry with the same string are not equal.
            var port = new DeviceInfo(false, "/dev/ttyUSB0", "/dev/ttyUSB0");
            var samePort = new DeviceInfo(false, "/dev/ttyUSB0", "USB serial") { IsDeviceActive = true };
            var ble = new DeviceInfo(true, "AA:BB:CC:DD:EE:01", "Root Detector");
            var sameBle = new DeviceInfo(true, "aa:bb:cc:dd:ee:01", "Root Detector");

            Assert.True(port == samePort);
            Assert.True(ble == sameBle);
            Assert.True(ble.Equals((object)sameBle));
            Assert.False(port == new DeviceInfo(true, "/dev/ttyUSB0", null));
            Assert.False(port == null);

            // AllMembersEqualComparer also compares the display name and the state flags, so port
            // and samePort differ there, while the BLE pair still counts as equal despite the
            // address case.
            Assert.False(DeviceInfo.AllMembersEqualComparer.Default.Equals(port, samePort));
            Assert.True(DeviceInfo.AllMembersEqualComparer.Default.Equals(ble, sameBle));
            sameBle.IsLastBleDeviceOpened = true;
            Assert.False(DeviceInfo.AllMembersEqualComparer.Default.Equals(ble, sameBle));

            // UpdateNameFrom copies the other entry's display name into this one.
            port.UpdateNameFrom(samePort);
            Assert.Equal("USB serial", port.DisplayName);
        }

        [Fact]
        public void The_device_list_holds_the_serial_ports_and_the_BLE_devices_found()
        {
            // The radio name and an address=name list are given through the environment; the
            // asserts show this yields one BLE entry with that address and name.
            Environment.SetEnvironmentVariable("ZENNORIO_BT_RADIO", "hci0");
            Environment.SetEnvironmentVariable("ZENNORIO_BT_BLE_DEVICES", "C0:FF:EE:00:00:07=Root Detector BLE");
            BleDeviceSearch.Stop(); // (a MainForm of another test may have started it)
            var comm = new CommunicationManager();
            try
            {
                // The program's end of the pair is linked at /dev/ttyUSB7, so it shows up among
                // the serial ports found.
                using (new PtyPair("/dev/ttyUSB7"))
                {
                    comm.TryStartBleSearch();
                    DeviceInfo[] devices = null;
                    // The BLE search runs in the background, so this polls up to 100 × 100 ms = 10
                    // s until any BLE entry is listed.
                    for (int i = 0; i < 100 && !(devices?.Any(d => d.IsBle) ?? false); i++)
                    {
                        Thread.Sleep(100);
                        devices = comm.GetAvailableDevices();
                    }

                    Assert.Contains(devices, d => !d.IsBle && d.PortName == "/dev/ttyUSB7");
                    var bleDevice = Assert.Single(devices, d => d.IsBle);
                    Assert.Equal("C0:FF:EE:00:00:07", bleDevice.BleAddress);
                    Assert.Equal("Root Detector BLE", bleDevice.DisplayName);
                    // Serial ports come before BLE devices in the returned array.
                    Assert.True(Array.FindIndex(devices, d => d.IsBle) > Array.FindIndex(devices, d => d.PortName == "/dev/ttyUSB7"));
                }
            }
            finally
            {
                // BleDeviceSearch and BluetoothRadioCheck are static and would keep running into
                // later facts, and the variables are cleared for the same reason.
                BleDeviceSearch.Stop();
                BluetoothRadioCheck.Stop();
                Environment.SetEnvironmentVariable("ZENNORIO_BT_RADIO", null);
                Environment.SetEnvironmentVariable("ZENNORIO_BT_BLE_DEVICES", null);
            }
        }
    }
}

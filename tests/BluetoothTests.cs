using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;
using Zennorio.Bluetooth;
using Zennorio.Bluetooth.Reflection;

namespace rootdetector2.Tests
{
    public class BluetoothTests : IDisposable
    {
        private const string DeviceA = "AA:BB:CC:DD:EE:01";
        private const string DeviceB = "AA:BB:CC:DD:EE:02";
        private readonly string dataFile = Path.Combine(TestDirs.NewTempDir(), "ble-data.txt");

        public BluetoothTests()
        {
            File.WriteAllText(dataFile, "");
            Environment.SetEnvironmentVariable("ZENNORIO_BT_RADIO", "hci0");
            Environment.SetEnvironmentVariable("ZENNORIO_BT_BLE_DEVICES", $"{DeviceA}=Root Detector A;{DeviceB}=Root Detector B");
            Environment.SetEnvironmentVariable("ZENNORIO_BT_CLASSIC_DEVICES", "00:11:22:33:44:55=Headset");
            Environment.SetEnvironmentVariable("ZENNORIO_BT_BLE_DATA", dataFile);
        }

        public void Dispose()
        {
            foreach (var name in new[] { "ZENNORIO_BT_RADIO", "ZENNORIO_BT_BLE_DEVICES", "ZENNORIO_BT_CLASSIC_DEVICES", "ZENNORIO_BT_BLE_DATA" })
                Environment.SetEnvironmentVariable(name, null);
        }

        [Fact]
        public void A_BLE_search_finds_the_devices_with_their_addresses_and_names()
        {
            var search = BluetoothSearchResults.CreateForBLE();
            var changed = new ManualResetEventSlim();
            search.ContentChanged += () => changed.Set();
            try
            {
                search.StartSearch(true);
                Assert.True(changed.Wait(TimeSpan.FromSeconds(10)));
                Assert.True(TestDirs.WaitUntil(() => search.GetSnapshot().Length == 2));

                var found = search.GetSnapshot().OrderBy(item => item.BluetoothAddress)
                    .Select(item => (item.BluetoothAddress, item.LastNameSeen)).ToArray();
                Assert.Equal(new[] { (DeviceA, "Root Detector A"), (DeviceB, "Root Detector B") }, found);
            }
            finally
            {
                search.ReleaseSearchAndDeviceResources(null);
            }
        }

        [Fact]
        public void The_connection_manager_connects_receives_notifications_and_stops()
        {
            var statuses = new ConcurrentQueue<BtManagerStatus>();
            var received = new StringBuilder();
            var config = new BleConnectionConfig
            {
                DeviceConnectOption = BleConnectionConfig.ConnectOption.ConnectIfAddressEqualsDesired,
                DeviceAddress = DeviceB.ToLowerInvariant(),
            };
            using (var manager = ReliableBleConnectionManager.From(config))
            {
                manager.StatusChanged += statuses.Enqueue;
                manager.Notify += (timestamp, value) => { lock (received) received.Append(Encoding.ASCII.GetString(value.Bytes)); };

                manager.Start();
                Assert.True(TestDirs.WaitUntil(() => statuses.Contains(BtManagerStatus.Reachable)));
                Assert.Equal(new[] { BtManagerStatus.Connecting, BtManagerStatus.Reachable }, statuses.ToArray());
                Assert.Equal((DeviceB, "Root Detector B"), manager.LastDeviceInfo);

                File.AppendAllText(dataFile, "IN 00 12345 00010\r\nIN 01 00012 23456\r\n");
                Assert.True(TestDirs.WaitUntil(() => { lock (received) return received.ToString() == "IN 00 12345 00010\r\nIN 01 00012 23456\r\n"; }));

                manager.Stop();
                Assert.Equal(BtManagerStatus.Dormant, manager.Status);
            }
        }

        [Fact]
        public void Without_a_radio_the_connection_manager_waits_for_Bluetooth()
        {
            Environment.SetEnvironmentVariable("ZENNORIO_BT_RADIO", null);
            var config = new BleConnectionConfig { DeviceConnectOption = BleConnectionConfig.ConnectOption.ConnectIfAddressEqualsDesired, DeviceAddress = DeviceA };
            using (var manager = ReliableBleConnectionManager.From(config))
            {
                manager.Start();
                Assert.Equal(BtManagerStatus.NoBluetooth, manager.Status);

                Environment.SetEnvironmentVariable("ZENNORIO_BT_RADIO", "hci0");
                Assert.True(TestDirs.WaitUntil(() => manager.Status == BtManagerStatus.Reachable));
            }
        }

        [Fact]
        public void A_search_delegate_picks_the_device_to_connect_to()
        {
            var config = new BleConnectionConfig
            {
                DeviceConnectOption = BleConnectionConfig.ConnectOption.ConnectIfMatchesSearchDelegate,
                DeviceSearchMatch = item => item.LastNameSeen.EndsWith("A"),
            };
            using (var manager = ReliableBleConnectionManager.From(config))
            {
                var statuses = new ConcurrentQueue<BtManagerStatus>();
                manager.StatusChanged += statuses.Enqueue;
                manager.Start();
                Assert.Equal(BtManagerStatus.Searching, manager.Status);
                Assert.True(TestDirs.WaitUntil(() => statuses.Contains(BtManagerStatus.Reachable)));
                Assert.Equal(DeviceA, manager.LastDeviceInfo.address);
            }

            using (var manager = ReliableBleConnectionManager.From(config))
            {
                var stopped = new ManualResetEventSlim();
                manager.DebugLog += (message, exception, file, member, line) =>
                {
                    if (!message.Contains("Device found")) return;
                    manager.Stop(); // stopped just after the device was found while searching
                    stopped.Set();
                };
                manager.Start();
                Assert.True(stopped.Wait(TimeSpan.FromSeconds(10)));
                Assert.False(TestDirs.WaitUntil(() => manager.Status != BtManagerStatus.Dormant, 1));
            }
        }

        [Fact]
        public void The_Classic_device_search_thread_reports_the_devices()
        {
            var updates = new BlockingCollection<Win32BtClassicDeviceSearchThread.SearchResult[]>();
            var search = Win32BtClassicDeviceSearchThread.StartNew(ThreadPriority.Lowest);
            search.Update += updates.Add;
            try
            {
                Assert.True(updates.TryTake(out var result, TimeSpan.FromSeconds(15)));
                Assert.Equal(0x001122334455UL, Assert.Single(result).BluetoothAddressUInt64);
                Assert.Same(result, search.LastSearchResult);
            }
            finally
            {
                search.BeginStop();
            }
        }
    }
}

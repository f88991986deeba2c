/*
 * Builds the Bluetooth LE device filter and uses it two ways: a one-shot lookup that returns the
 * devices present now, and a factory for a watcher that reports devices as they appear and
 * disappear.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.Devices.Enumeration;


namespace Zennorio.Bluetooth
{
    public static partial class DeviceWatcher
    {
        private static readonly string BleAqs_AllDevices =
            // Bluetooth LE protocol id.
            AqsFilter.Protocol("bb7bb05e-5972-42b5-94fc-76eaa7084d49");


        public static Task<BleDevice[]> FindAllBleDevices()
        {
            return FindBleDevices(BleAqs_AllDevices);
        }


        private static async Task<BleDevice[]> FindBleDevices(string aqs)
        {
            DeviceInformationCollection devInfoCollection = await DeviceWatcher<BleDevice>.FindAllAsync(aqs, RequestedProperties.LE_All);
            // Keying by Id with the shared comparer collapses entries whose Ids the comparer
            // treats as equal, and the later one overwrites the earlier.
            var devIdMap = new Dictionary<string, DeviceInformation>(BluetoothDeviceBase.IdEqualityComparer.Comparer);
            foreach (var devInfo in devInfoCollection)
            {
                devIdMap[devInfo.Id] = devInfo;
            }
            var unique = devIdMap.Values.Select(devInfo => new BleDevice(devInfo));
            return unique.ToArray();
        }
 

        public static DeviceWatcher<BleDevice> CreateBleWatcher()
        {
            // Uses the same filter and LE property set as the one-shot lookup.
            return new DeviceWatcher<BleDevice>(BleAqs_AllDevices,
                                                RequestedProperties.LE_All,
                                                devInfo => new BleDevice(devInfo),
                                                isBLE: true);
        }
    }
}

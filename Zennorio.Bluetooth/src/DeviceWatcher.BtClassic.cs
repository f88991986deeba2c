/*
 * Builds Bluetooth Classic device filters and uses them as the LE counterpart does: one-shot
 * lookups for all Classic devices or only paired ones, and a watcher factory for ongoing searches.
 * The all-devices filter requires the Classic protocol and rejects the LE protocol, so devices
 * matching both are left out.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Enumeration;


namespace Zennorio.Bluetooth
{
    public static partial class DeviceWatcher
    {
        private static readonly string BtClassicAqs_AllDevices =
            // Choose all devices using the Bluetooth Classic Protocol GUID.
            AqsFilter.And(AqsFilter.Protocol("e0cbf06c-cd8b-4647-bb8a-263b43f0f974"),
            // But exclude the Bluetooth LE protocol devices.
            AqsFilter.Not(AqsFilter.Protocol("bb7bb05e-5972-42b5-94fc-76eaa7084d49")));



        public static Task<BtClassicDevice[]> FindAllBtClassicDevices()
        {
            return FindBtClassicDevices(BtClassicAqs_AllDevices);
        }


        /// <summary>
        /// This selector comes from the platform Bluetooth API rather than AqsFilter and is
        /// computed once, when the type is initialized.
        /// </summary>
        private static readonly string BtClassicAqs_PairedOnly =
            BluetoothDevice.GetDeviceSelectorFromPairingState(true); // isPaired


        public static Task<BtClassicDevice[]> FindPairedBtClassicDevices()
        {
            return FindBtClassicDevices(BtClassicAqs_PairedOnly);
        }


        private static async Task<BtClassicDevice[]> FindBtClassicDevices(string aqs)
        {
            DeviceInformationCollection devInfoCollection = await DeviceWatcher<BtClassicDevice>.FindAllAsync(aqs, RequestedProperties.Classic_All);
            // As in the LE lookup, a repeated Id overwrites the earlier entry, so one device
            // object is built per Id.
            var devIdMap = new Dictionary<string, DeviceInformation>(BluetoothDeviceBase.IdEqualityComparer.Comparer);
            foreach (var devInfo in devInfoCollection)
            {
                devIdMap[devInfo.Id] = devInfo;
            }
            var unique = devIdMap.Values.Select(devInfo => new BtClassicDevice(devInfo));
            return unique.ToArray();
        }


        public static DeviceWatcher<BtClassicDevice> CreateBtClassicWatcher()
        {
            // The watcher always uses the all-devices filter, so the paired-only filter is
            // reachable only through the one-shot lookup.
            return new DeviceWatcher<BtClassicDevice>(BtClassicAqs_AllDevices,
                                                      RequestedProperties.Classic_All,
                                                      devInfo => new BtClassicDevice(devInfo),
                                                      isBLE: false);
        }
    }
}

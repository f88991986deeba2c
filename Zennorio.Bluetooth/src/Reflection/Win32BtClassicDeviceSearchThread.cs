/*
 * Repeats a Bluetooth Classic search on a background thread until BeginStop is called. Each round
 * collects the numeric addresses of all found devices, disposes the devices, publishes the
 * addresses through LastSearchResult and raises Update. A failed round is logged and the loop goes
 * on.
 */
using System;
using System.Linq;
using System.Threading;

namespace Zennorio.Bluetooth.Reflection
{
    /// <summary>
    /// Searches for Bluetooth Classic devices again and again on a background thread until stopped.
    /// </summary>
    public sealed class Win32BtClassicDeviceSearchThread
    {
        /// <summary>
        /// This is the pause between rounds, not a fixed period, so a slow search makes the rounds
        /// further apart.
        /// </summary>
        private static readonly TimeSpan SearchInterval = TimeSpan.FromSeconds(5);

        private readonly ManualResetEventSlim stopRequested = new ManualResetEventSlim();
        /// <summary>
        /// Replaced as a whole array and never changed in place, so readers always see one complete
        /// round; it is empty before the first round ends.
        /// </summary>
        private SearchResult[] _lastSearchResult = new SearchResult[0];

        public sealed class SearchResult
        {
            internal SearchResult(ulong bluetoothAddressUInt64)
            {
                BluetoothAddressUInt64 = bluetoothAddressUInt64;
            }

            public ulong BluetoothAddressUInt64 { get; }
        }

        private Win32BtClassicDeviceSearchThread()
        {
        }

        /// <summary>The devices of the last finished search.</summary>
        public SearchResult[] LastSearchResult => Volatile.Read(ref _lastSearchResult);

        /// <summary>Raised on the search thread after each search.</summary>
        public event Action<SearchResult[]> Update;

        public static Win32BtClassicDeviceSearchThread StartNew(ThreadPriority priority)
        {
            var search = new Win32BtClassicDeviceSearchThread();
            // A background thread does not keep the process alive if BeginStop is never called.
            new Thread(search.Run) { IsBackground = true, Priority = priority, Name = nameof(Win32BtClassicDeviceSearchThread) }.Start();
            return search;
        }

        /// <summary>Asks the thread to stop after its current search; does not wait.</summary>
        public void BeginStop()
        {
            // This also ends the pause between rounds at once; a search already running still
            // finishes.
            stopRequested.Set();
        }

        private void Run()
        {
            do
            {
                try
                {
                    BtClassicDevice[] devices = DeviceWatcher.FindAllBtClassicDevices().GetAwaiter().GetResult();
                    // The addresses are copied out before the devices are disposed.
                    SearchResult[] result = devices.Select(device => new SearchResult(device.BluetoothAddressUInt64)).ToArray();
                    foreach (var device in devices)
                        device.Dispose();

                    Volatile.Write(ref _lastSearchResult, result);
                    // After a stop request the last round is still stored, but Update is not
                    // raised.
                    if (!stopRequested.IsSet)
                        Update?.Invoke(result);
                }
                catch (Exception ex)
                {
                    Utils.ZennorioUtils.RaiseSilentErrorLog("Bluetooth Classic device search failed!", ex);
                }
            }
            while (!stopRequested.Wait(SearchInterval));
        }
    }
}

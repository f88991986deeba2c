using System;
using System.Linq;
using System.Threading;

namespace Zennorio.Bluetooth.Reflection
{
    public static class BluetoothRadio
    {
        /// <summary>True if a Bluetooth radio is there and switched on. May throw.</summary>
        public static bool HasDefaultRadio()
        {
            // Blocks the calling thread until the radio list is available. A radio whose IsOn is
            // null counts as off.
            return WinRtBtRadio.GetBluetoothRadios().GetAwaiter().GetResult().Any(radio => radio.IsOn == true);
        }

        /// <summary>Switches the first Bluetooth radio that is on off, waits, and switches it on again.</summary>
        /// <returns>False if no radio is on.</returns>
        public static bool TryCycleDefaultRadio(TimeSpan offDuration)
        {
            var radio = WinRtBtRadio.GetBluetoothRadios().GetAwaiter().GetResult().FirstOrDefault(r => r.IsOn == true);
            if (radio == null)
                return false;

            // Each step blocks the calling thread. Thread.Sleep throws for a negative duration
            // other than -1 ms.
            radio.SetIsOnAsync(false).GetAwaiter().GetResult();
            Thread.Sleep(offDuration);
            // If this call throws, the radio stays off.
            radio.SetIsOnAsync(true).GetAwaiter().GetResult();
            return true;
        }
    }
}

/*
 * Wraps WinRT radios of kind Bluetooth. The constructor is private, so GetBluetoothRadios is the
 * only way to get instances, and each instance passes name, state and state changes to the wrapped
 * Radio.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.Devices.Radios;

namespace Zennorio.Bluetooth
{
    /// <summary>
    /// A Bluetooth radio as WinRT sees it.
    /// </summary>
    public class WinRtBtRadio
    {
        private readonly Radio radio;

        private WinRtBtRadio(Radio radio)
        {
            this.radio = radio;
        }

        public static async Task<IReadOnlyList<WinRtBtRadio>> GetBluetoothRadios()
        {
            IReadOnlyList<Radio> radios = await Radio.GetRadiosAsync().AsTask();
            // ToArray takes a snapshot, so radios that appear or disappear later are not in the
            // returned list.
            return radios.Where(r => r.Kind == RadioKind.Bluetooth).Select(r => new WinRtBtRadio(r)).ToArray();
        }

        public string Name => radio.Name;

        /// <summary>True: on, false: off, null: disabled by firmware or hardware (or unknown).</summary>
        public bool? IsOn
        {
            get
            {
                switch (radio.State)
                {
                    case RadioState.On: return true;
                    case RadioState.Off: return false;
                    default: return null;
                }
            }
        }

        public Task SetIsOnAsync(bool isOn)
        {
            return radio.SetStateAsync(isOn ? RadioState.On : RadioState.Off).AsTask();
        }
    }
}

// Stand-in for WinRT's Windows.Devices.Radios (Windows only): the one Bluetooth radio named by
// ZENNORIO_BT_RADIO, which SetStateAsync turns off and on. Only the members Zennorio.Bluetooth calls.
using System.Collections.Generic;
using System.Threading.Tasks;
using Windows.Foundation;

namespace Windows.Devices.Radios
{
    public enum RadioKind
    {
        Other,
        WiFi,
        MobileBroadband,
        Bluetooth,
        FM,
    }

    public enum RadioState
    {
        Unknown,
        On,
        Off,
        Disabled,
    }

    public enum RadioAccessStatus
    {
        Unspecified,
        Allowed,
    }

    public class Radio
    {
        private Radio(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public RadioKind Kind => RadioKind.Bluetooth;

        public RadioState State => StandInBluetooth.RadioIsOn ? RadioState.On : RadioState.Off;

        public static IAsyncOperation<IReadOnlyList<Radio>> GetRadiosAsync()
        {
            string name = StandInBluetooth.RadioName;
            IReadOnlyList<Radio> radios = string.IsNullOrEmpty(name) ? new Radio[0] : new[] { new Radio(name) };
            return new AsyncOperation<IReadOnlyList<Radio>>(Task.FromResult(radios));
        }

        /// <summary>
        /// Here the call always answers Allowed and sets the shared radio flag at once, whereas on
        /// Windows access can be denied.
        /// </summary>
        public IAsyncOperation<RadioAccessStatus> SetStateAsync(RadioState value)
        {
            StandInBluetooth.RadioIsOn = value == RadioState.On;
            return new AsyncOperation<RadioAccessStatus>(Task.FromResult(RadioAccessStatus.Allowed));
        }
    }
}

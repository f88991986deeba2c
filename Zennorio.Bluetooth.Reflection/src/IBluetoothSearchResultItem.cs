/*
 * Read-only view of one search result: device object, address, last name seen, nullable RSSI and
 * visibility.
 */
namespace Zennorio.Bluetooth.Reflection
{
	public interface IBluetoothSearchResultItem
	{
		object Device { get; }

		string BluetoothAddress { get; }

		string LastNameSeen { get; }

		int? RSSI { get; }

		bool IsVisible { get; }
	}
}

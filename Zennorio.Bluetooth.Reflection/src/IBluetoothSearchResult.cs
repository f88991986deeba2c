/*
 * Contract for a Bluetooth device search: start it once or continuously, stop it, read its results
 * as a snapshot array or by index, and react to stop and content-change events.
 */
using System;

namespace Zennorio.Bluetooth.Reflection
{
	public interface IBluetoothSearchResult
	{
		bool HasReleasedResources { get; }

		void ReleaseSearchAndDeviceResources(IBluetoothSearchResultItem exceptDevice);

		IBluetoothSearchResultItem[] GetSnapshot();

		bool TryGet(int index, out IBluetoothSearchResultItem item);

		void StartSearch(bool continuousSearch);

		void StopSearch();

		event Action SearchStopped;

		event Action ContentChanged;

		TimeSpan ContentChangedInterval { get; set; }

	}
}

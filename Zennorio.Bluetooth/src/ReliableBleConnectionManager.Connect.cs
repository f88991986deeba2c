/*
 * Connects the manager to its configured BLE device while it is Connecting. Each call to
 * ConnectToDevice gets a new attempt number, and IsCurrentConnectAttempt lets a late result or
 * retry of an older attempt see that it is outdated and back out. After a successful connection
 * and subscription, the device is handed to the manager, the no-data timeout is armed and the
 * status becomes Reachable. On failure the attempt waits, then forces a fresh reconnect status.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Zennorio.Bluetooth
{
	public partial class ReliableBleConnectionManager
	{
		#region Device Connection (connecting)

		private void ConnectToDevice()
		{
			// Raising the counter makes every earlier attempt outdated.
			int attempt = Interlocked.Increment(ref currentConnectToDeviceCount);
			// Connect once ChangeStatusTo has raised Connecting (on any thread), so a quick connection raises Reachable after it.
			Action<BtManagerStatus> connectOnce = null;
			connectOnce = _ => { StatusChanged -= connectOnce; ConnectToDevice(attempt); };
			StatusChanged += connectOnce;
		}

		private async void ConnectToDevice(int attempt)
		{
			BleDevice device = null;
			try
			{
				string address = AddressToConnectTo;
				RaiseDebugLog($"Connecting to {address} (attempt {attempt})");
				device = await BleDevice.ConnectAsync(address);
				await device.SubscribeAsync(config.ServiceUuid, config.NotifyCharacteristicUuid, OnCharacteristicNotify);

				// An outdated attempt, or a manager that already holds a device, gets this device
				// disposed instead of stored.
				if (!IsCurrentConnectAttempt(attempt) || !SetDeviceCurrentlyConnectedTo_IfCurrentlyNull(device)) {
					RaiseDebugLog($"Connection to {address} no longer needed (attempt {attempt})");
					device.Dispose();
					return;
				}
				device = null;  // Owned by DeviceCurrentlyConnectedTo from now on.

				var noDataTimeout = new CancellationTokenSource();
				// Cancelling this token source calls OnNoDataTimeout; it is stored and reset
				// before the status becomes Reachable.
				noDataTimeout.Token.Register(OnNoDataTimeout);
				SetNoDataTimeout(noDataTimeout);
				ResetNoDataTimeout();

				ChangeStatusTo(BtManagerStatus.Reachable, expectedOldStatus: BtManagerStatus.Connecting);
			}
			catch (Exception ex)
			{
				device?.Dispose();
				RaiseErrorLog("Failed to connect to the device!", ex);
				await ConnectingFailedDelayAsync();
				// The delay gives time for a Stop or a newer attempt; either one makes this retry
				// give up.
				if (!IsCurrentConnectAttempt(attempt)) {
					RaiseDebugLog($"Aborting {nameof(ConnectToDevice)} after delay in exception handler: attempt {attempt} is outdated");
					return;
				}
				try {
					// The reconnect state uses the last address, not the initial one.
					BtManagerStatus reconnectStatus = GetReconnectInitialStatus(useInitialDeviceAddress: false);
					ChangeStatusTo(reconnectStatus, force: true);  // Force: connect again.
				}
				catch (Exception reconnectEx) { RaiseErrorLog($"{nameof(ConnectToDevice)} failed to reconnect!", reconnectEx); TryStop(); }
			}
		}

		/// <summary>
		/// True only if the manager is not disposed, is still Connecting, and attempt is the latest
		/// number; after attempts 3 and 4 have started, attempt 3 gets false.
		/// </summary>
		private bool IsCurrentConnectAttempt(int attempt)
		{
			return !IsDisposed &&
				Status_NoDisposeCheck == BtManagerStatus.Connecting &&
				attempt == Interlocked.CompareExchange(ref currentConnectToDeviceCount, 0, 0);
		}

		#endregion
	}
}

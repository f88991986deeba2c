/*
 * Keeps one BLE device connection alive by running a status machine over Dormant, NoBluetooth,
 * Searching, Connecting and Reachable. Start picks a first status from whether a radio exists and
 * whether a target address is configured. ChangeStatusTo then tears down the work of the old
 * status and starts the work of the new one: radio polling, scanner listening, connecting, or
 * watching the connected device. Scanner callbacks, the radio-check and radio-cycle timers, device
 * property changes and the no-data timeout all feed back into ChangeStatusTo, often with an
 * expected old status so that stale transitions are dropped. Status, disposal flag, target
 * address, connected device and timeout source are read and swapped atomically, and last-device
 * info sits behind its own lock.
 */
using Zennorio.Bluetooth.Reflection;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace Zennorio.Bluetooth
{
	public partial class ReliableBleConnectionManager : IReliableBleConnectionManager
	{
		#region Tunables

		/// <summary>
		/// Polling period of the radio-check timer, which only acts while the status is
		/// NoBluetooth.
		/// </summary>
		private static readonly TimeSpan BtRadioCheckInterval = TimeSpan.FromMilliseconds(500);
		/// <summary>
		/// Static, so no two DebugLog or ErrorLog handler invocations run at once across all
		/// manager instances in the process.
		/// </summary>
		private static readonly object logSync = new object();
		/// <summary>
		/// Period of the radio-cycle timer, which runs only while Searching or Connecting, and only
		/// when cycling is enabled in the config.
		/// </summary>
		private static readonly TimeSpan BtRadioCycleInterval = TimeSpan.FromMinutes(1);
		/// <summary>
		/// How long a radio stays off during one cycle, on both the default-radio path and the
		/// WinRT path.
		/// </summary>
		private static readonly TimeSpan BtRadioOffDuration = TimeSpan.FromSeconds(1);

		#endregion

		#region Header

		/// <summary>
		/// Set once in the constructor; supplies the connect option, desired address, search
		/// delegate, no-data timeout, cycling flag and log prefix.
		/// </summary>
		private readonly BleConnectionConfig config;

		#endregion

		#region Constructor

		/// <summary>
		/// Private; instances come from From. Both timers are created stopped and only run when a
		/// status transition starts them. With the address option, the configured address is
		/// pre-seeded as the target.
		/// </summary>
		private ReliableBleConnectionManager(BleConnectionConfig connectionConfig)
		{
			// Start only transitions out of Dormant, so a new manager must begin here.
			_currentStatus = (int) BtManagerStatus.Dormant;
			bleScannerListener = new BleScannerListener(this);
			SetDeviceCurrentlyConnectedTo(null);
			config = connectionConfig ?? throw new ArgumentNullException(nameof(connectionConfig));
			ClearAddressToConnectTo();
			if (config.DeviceConnectOption == BleConnectionConfig.ConnectOption.ConnectIfAddressEqualsDesired) {
				// A null or empty configured address is normalized to null, so no target is set.
				SetAddressToConnectTo_IfCurrentlyUnset(config.DeviceAddress);
			}
			btRadioCheckTimer = ThreadSafeTimer.CreateStopped(OnBluetoothRadioCheck);
			btRadioCheckTimer.Interval = BtRadioCheckInterval;
			btRadioCycleTimer = ThreadSafeTimer.CreateStopped(OnBtRadioCycleTick);
			btRadioCycleTimer.Interval = BtRadioCycleInterval;
		}

		public static ReliableBleConnectionManager From(BleConnectionConfig config) => new ReliableBleConnectionManager(config);

		#endregion

		#region Disposal

		/// <summary>
		/// CompareExchange with equal values acts as an atomic read of the flag.
		/// </summary>
		public bool IsDisposed => Interlocked.CompareExchange(ref _isDisposed, 0, 0) != 0;

		private void ThrowIfDisposed()
		{
			if (IsDisposed)
				throw new ObjectDisposedException($"{config.LogPrefix} Cannot access a disposed {nameof(ReliableBleConnectionManager)}.");
		}

		/// <summary>
		/// The Exchange makes teardown run once; later calls see 1 and return. Work is stopped
		/// while the timers and event handlers still exist, so teardown errors can still be logged.
		/// </summary>
		public void Dispose()
		{
			int oldIsDisposed = Interlocked.Exchange(ref _isDisposed, 1);
			if (0 != oldIsDisposed)
				return;
			StopAllWork();
			btRadioCheckTimer.Dispose();
			btRadioCycleTimer.Dispose();
			ClearMemberEvents();
			// Written directly because ChangeStatusTo returns early once disposed; no
			// StatusChanged event is raised here.
			Interlocked.Exchange(ref _currentStatus, (int) BtManagerStatus.Dormant);  // To be sure.
		}

		#endregion

		#region Status

		/// <summary>
		/// Public callers get ObjectDisposedException after disposal; internal callbacks use
		/// Status_NoDisposeCheck, so a callback racing with Dispose does not throw.
		/// </summary>
		public BtManagerStatus Status { get {
				ThrowIfDisposed();
				return Status_NoDisposeCheck;
			} }

		private BtManagerStatus Status_NoDisposeCheck => (BtManagerStatus) Interlocked.CompareExchange(ref _currentStatus, 0, 0);

		public bool IsReachable => Status == BtManagerStatus.Reachable;

		/// <summary>
		/// Without expectedOldStatus the status is swapped unconditionally; with it,
		/// CompareExchange applies the change only if the status still matches. For example, a
		/// scanner callback expecting Searching does nothing once a timer has moved the status to
		/// NoBluetooth. Returns true only when the leave/enter hooks ran.
		/// </summary>
		private bool ChangeStatusTo(BtManagerStatus newStatus, BtManagerStatus? expectedOldStatus = null, bool force = false,
				[CallerFilePath] string file = "", [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
		{
			if (IsDisposed)
				return false;

			BtManagerStatus oldStatus;
			if (expectedOldStatus == null) {
				oldStatus = (BtManagerStatus) Interlocked.Exchange(ref _currentStatus, (int) newStatus);
			}
			else {
				oldStatus = (BtManagerStatus) Interlocked.CompareExchange(ref _currentStatus, (int) newStatus, (int) expectedOldStatus.Value);

				if (oldStatus != expectedOldStatus.Value) {
					// Ignore enqueued request for state transition: after currently running request, the real state has changed,
					// so transition to the last state that became outdated is no longer needed.
					return false;
				}
			}
			// force re-runs the hooks even when old equals new: Searching to Searching with force
			// restarts the search. Without force, Connecting to Connecting returns false and
			// nothing restarts.
			if ((oldStatus != newStatus) || force) {
				RaiseDebugLog($"{oldStatus} --> {newStatus}", file: file, member: member, line: line);
				OnLeavingStatus(oldStatus, newStatus);
				OnEnteringStatus(newStatus);
				RaiseStatusChanged(newStatus);  // Only after starting what's needed (to avoid possible immediate response altering the new status).
				return true;
			}


			return false;
		}

		/// <summary>
		/// The device is kept only when moving into Connecting or Reachable; every other target
		/// drops it. Search and radio check always stop, because OnEnteringStatus restarts
		/// whichever one the new status needs. Leaving Dormant marks a new run, so last-device info
		/// is seeded from the config.
		/// </summary>
		private void OnLeavingStatus(BtManagerStatus oldStatus, BtManagerStatus newStatus)
		{
			if ((BtManagerStatus.Connecting != newStatus) && (BtManagerStatus.Reachable != newStatus)) {
				StopUsingConnection();
				DisconnectFromDevice();
			}
			StopDeviceSearch();
			StopBtRadioCheck();
			if (BtManagerStatus.Dormant == oldStatus) {
				SetLastDeviceInfo_OnStarting();
			}
		}

		/// <summary>
		/// Each status starts one activity; a value outside the five throws ArgumentException.
		/// </summary>
		private void OnEnteringStatus(BtManagerStatus newStatus)
		{
			if (newStatus == BtManagerStatus.Dormant) {
				ClearLastDeviceInfo();
			}
			else if (newStatus == BtManagerStatus.NoBluetooth) {
				StartBtRadioCheck();
			}
			else if (newStatus == BtManagerStatus.Searching) {
				StartDeviceSearch();
			}
			else if (newStatus == BtManagerStatus.Connecting) {
				ConnectToDevice();
			}
			else if (newStatus == BtManagerStatus.Reachable) {
				StartUsingConnection();
			}
			else
				throw new ArgumentException($"{config.LogPrefix} Unknown status: {newStatus}!");

			// The start call checks IsRunning, so repeated Searching/Connecting transitions do not
			// reset the cycle period.
			if (BtManagerStatus.Searching == newStatus || BtManagerStatus.Connecting == newStatus)
				StartBtRadioCycleTimer_IfNotAlreadyRunning();
			else
				StopBtRadioCycleTimer();
		}

		/// <summary>
		/// Stops every activity whatever the status; used by Stop and Dispose.
		/// </summary>
		private void StopAllWork()
		{
			StopUsingConnection();
			DisconnectFromDevice();
			StopDeviceSearch();
			StopBtRadioCheck();
			StopBtRadioCycleTimer();
		}

		/// <summary>
		/// The expected old status of Dormant makes Start a no-op on a running manager.
		/// startStopLock keeps Start and Stop from interleaving.
		/// </summary>
		public void Start()
		{
			lock (startStopLock)
			{
				ThrowIfDisposed();
				BtManagerStatus initialStatus = GetReconnectInitialStatus(useInitialDeviceAddress: true);
				ChangeStatusTo(initialStatus, expectedOldStatus: BtManagerStatus.Dormant);
			}
		}

		/// <summary>
		/// StopAllWork runs only when the status actually changed, so stopping a manager that is
		/// already Dormant does nothing.
		/// </summary>
		public void Stop()
		{
			lock (startStopLock)
			{
				ThrowIfDisposed();
				bool changed = ChangeStatusTo(BtManagerStatus.Dormant);
				if (changed) StopAllWork();
			}
		}

		/// <summary>
		/// Used from error handlers that must not throw. ObjectDisposedException is swallowed;
		/// other failures are logged.
		/// </summary>
		private void TryStop()
		{
			try { Stop(); }
			catch (ObjectDisposedException) { /* Being disposed: the last desired operation is not required anymore. */ }
			catch (Exception ex) { RaiseErrorLog("Failed to stop BLE connection manager!", ex); }
		}

		#endregion

		#region Bt. Radio Checking

		/// <summary>
		/// The disposal checks keep the timer from being touched after Dispose has disposed it.
		/// </summary>
		private void StartBtRadioCheck()
		{
			if (IsDisposed)
				return;
			btRadioCheckTimer.Restart(true);
		}

		private void StopBtRadioCheck()
		{
			if (IsDisposed)
				return;
			btRadioCheckTimer.Stop();
		}

		/// <summary>
		/// Timer callback that acts only while NoBluetooth. When a radio appears, the address
		/// option re-seeds the configured target and goes straight to Connecting, while the
		/// delegate option goes to Searching. Exceptions are logged and not thrown back into the
		/// timer.
		/// </summary>
		private void OnBluetoothRadioCheck()
		{
			try
			{
				if (IsDisposed)
					return;
				if (Status_NoDisposeCheck != BtManagerStatus.NoBluetooth)
					return;
				if (BluetoothRadio.HasDefaultRadio())
				{
					RaiseDebugLog("Bluetooth radio found!");
					bool searchRequired = (config.DeviceConnectOption == BleConnectionConfig.ConnectOption.ConnectIfAddressEqualsDesired);
					if (searchRequired)
						SetAddressToConnectTo_IfCurrentlyUnset(config.DeviceAddress);
					BtManagerStatus nextStatus = searchRequired ? BtManagerStatus.Connecting : BtManagerStatus.Searching;
					ChangeStatusTo(nextStatus, expectedOldStatus: BtManagerStatus.NoBluetooth);
				}
			}
			catch (Exception ex)
			{
				RaiseErrorLog("Periodic Bt. radio check failed!", ex);
			}
		}

		#endregion

		#region Common

		/// <summary>
		/// Clears the target address as a side effect. No radio, or any exception, gives
		/// NoBluetooth. With the address option the target is re-seeded, giving Connecting. With
		/// the delegate option, or an empty configured address, the target stays null, giving
		/// Searching.
		/// </summary>
		private BtManagerStatus GetReconnectInitialStatus(bool useInitialDeviceAddress = true)
		{
			try
			{
				try
				{
					bool hasRadio = BluetoothRadio.HasDefaultRadio();
					if (!hasRadio)
						return BtManagerStatus.NoBluetooth;
				}
				catch
				{
					return BtManagerStatus.NoBluetooth;
				}

				ClearAddressToConnectTo();
				if (config.DeviceConnectOption == BleConnectionConfig.ConnectOption.ConnectIfAddressEqualsDesired) {
					SetAddressToConnectTo_IfCurrentlyUnset(config.DeviceAddress);
				}
				bool noAddressYetToConnectTo = String.IsNullOrEmpty(AddressToConnectTo);
				if (noAddressYetToConnectTo) {
					return BtManagerStatus.Searching;
				} else {
					return BtManagerStatus.Connecting;
				}
			}
			catch (Exception ex)
			{
				RaiseErrorLog("Failed to determine Bt. radio status!", ex);
				return BtManagerStatus.NoBluetooth;
			}
		}

		/// <summary>
		/// HashSet.Add returns true only the first time; the case-insensitive comparer makes
		/// "AA:BB" and "aa:bb" count once. A null or empty address returns false, so it is never
		/// logged. The set is cleared each time a search starts.
		/// </summary>
		private bool IsSeenForTheFirstTimeDuringCurrentSearch(IBleSearchResultItem device)
		{
			string address = device?.BluetoothAddress;
			if (String.IsNullOrEmpty(address))
				return false;
			lock (bleAddressesIgnoredDuringCurrentSearch)
			{
				return bleAddressesIgnoredDuringCurrentSearch.Add(address);
			}
		}

		#endregion

		#region Device Searching

		/// <summary>
		/// async void so OnEnteringStatus can call it without awaiting; only the failure path
		/// actually awaits. Adding the listener to the shared scanner routes results to
		/// IsRelevantDevice and OnDeviceAdded.
		/// </summary>
		private async void StartDeviceSearch()
		{
			try
			{
				// This also disconnects and clears the target address, so OnDeviceAdded's
				// set-if-unset can succeed during the new search.
				StopUsingConnection();
				lock (bleAddressesIgnoredDuringCurrentSearch)
				{
					bleAddressesIgnoredDuringCurrentSearch.Clear();
				}
				BleScannerSingleton.Instance.AddListener(bleScannerListener);
			}
			catch (Exception ex)
			{
				RaiseErrorLog("Failed to start device search!", ex);
				StopDeviceSearch();
				await Task.Delay(TimeSpan.FromSeconds(1));  // Delay, so this won't be a hot-loop.
				if (Status_NoDisposeCheck == BtManagerStatus.Dormant) {
					// We check status, to avoid restarting after the manager has been stopped during the delay.
					RaiseDebugLog($"Aborting {nameof(StartDeviceSearch)} after delay in exception handler: status == {BtManagerStatus.Dormant}");
					return;  // We don't want to start ReliableBleConnectionManager again: Dormant is a pause state.
				}
				// Runs after the delay, on whichever thread resumes the await.
				AfterSearchStartFailed();
			}
		}

		/// <summary>
		/// Retries only if the status is still Searching; force restarts the hooks even when the
		/// recomputed status is Searching again.
		/// </summary>
		private void AfterSearchStartFailed()
		{
			try
			{
				if (IsDisposed)
					return;
				if (Status_NoDisposeCheck != BtManagerStatus.Searching)
					return;
				BtManagerStatus initialStatus = GetReconnectInitialStatus();
				ChangeStatusTo(initialStatus, force: true);  // Force: restart everything (BT radio timer, search, etc.).
			}
			catch (Exception ex)
			{
				RaiseErrorLog($"{nameof(AfterSearchStartFailed)} failed!", ex);
			}
		}

		/// <summary>
		/// Called on every status change, so failures are logged rather than thrown.
		/// </summary>
		private void StopDeviceSearch()
		{
			try
			{
				BleScannerSingleton.Instance.RemoveListener(bleScannerListener);
			}
			catch (Exception ex)
			{
				RaiseErrorLog("Failed to stop device search!", ex);
			}
		}

		/// <summary>
		/// Only the first relevant device reported during Searching becomes the target: later
		/// devices fail the set-if-unset and are logged as ignored. The move to Connecting expects
		/// Searching, so it is dropped if the status changed meanwhile.
		/// </summary>
		private void OnDeviceAdded(IBleSearchResultItem device)
		{
			try
			{
				if (IsDisposed)
				{
					RaiseDebugLog($"early return (IsDisposed): {device.LastNameSeen} ({device.BluetoothAddress})");
					return;
				}
				BtManagerStatus status = Status_NoDisposeCheck;
				if (status != BtManagerStatus.Searching)
				{
					RaiseDebugLog($"early return (Status=={status}): {device.LastNameSeen} ({device.BluetoothAddress})");
					return;
				}
				bool found = SetAddressToConnectTo_IfCurrentlyUnset(device.BluetoothAddress);
				if (found)
				{
					RaiseDebugLog($"Device found: {device.LastNameSeen} ({device.BluetoothAddress})");
					ChangeStatusTo(BtManagerStatus.Connecting, expectedOldStatus: BtManagerStatus.Searching);
				}
				else
				{
					RaiseDebugLog($"device ignored: {device.LastNameSeen} ({device.BluetoothAddress}) due to connection already being in progress.");
				}
			}
			catch (Exception ex)
			{
				RaiseErrorLog($"Failed to handle {nameof(IBleScannerListener)}.{nameof(OnDeviceAdded)}!", ex);
			}
		}

		#endregion

		#region Device Connection

		/// <summary>
		/// Null means no target. It is written only through ClearAddressToConnectTo and
		/// SetAddressToConnectTo_IfCurrentlyUnset.
		/// </summary>
		private string AddressToConnectTo => BtUtils.Get(ref _addressToConnectTo);

		private void ClearAddressToConnectTo()
		{
			BtUtils.Set(ref _addressToConnectTo, null);
		}

		/// <summary>
		/// Empty strings become null, so "" never counts as a target. OnDeviceAdded reads a true
		/// result as this address having become the target.
		/// </summary>
		private bool SetAddressToConnectTo_IfCurrentlyUnset(string address)
		{
			return BtUtils.TrySetIfNull(ref _addressToConnectTo, String.IsNullOrEmpty(address) ? null : address);
		}

		private BleDevice DeviceCurrentlyConnectedTo => BtUtils.Get(ref _deviceCurrentlyConnectedTo);

		/// <summary>
		/// Swapping in a new device disposes the previous one. A dispose failure is logged, so
		/// disconnect paths keep going.
		/// </summary>
		private void SetDeviceCurrentlyConnectedTo(BleDevice newDevice)
		{
			try
			{
				BleDevice oldDevice = BtUtils.Set(ref _deviceCurrentlyConnectedTo, newDevice);
				oldDevice?.Dispose();
			}
			catch (Exception ex)
			{
				RaiseErrorLog("Failed to dispose of ble device!", ex);
			}
		}

		private bool SetDeviceCurrentlyConnectedTo_IfCurrentlyNull(BleDevice newDevice)
		{
			return BtUtils.TrySetIfNull(ref _deviceCurrentlyConnectedTo, newDevice);
		}

		#endregion

		#region No-Data timeout

		/// <summary>
		/// An atomic read of the current timeout source, which may be null.
		/// </summary>
		private CancellationTokenSource CurrentNoDataTimeout => Interlocked.CompareExchange(ref _noDataTimeout, null, null);

		/// <summary>
		/// The replaced source is disposed; DisconnectFromDevice passes null to drop the timeout
		/// entirely.
		/// </summary>
		private void SetNoDataTimeout(CancellationTokenSource newCts)
		{
			try
			{
				CancellationTokenSource oldTimeout = Interlocked.Exchange(ref _noDataTimeout, newCts);
				oldTimeout?.Dispose();
			}
			catch (Exception ex)
			{
				RaiseErrorLog("Failed to dispose of no data timeout!", ex);
			}
		}

		/// <summary>
		/// Each call pushes the cancellation deadline NoDataTimeout into the future; a zero timeout
		/// disables this, and with no source set nothing happens.
		/// </summary>
		private void ResetNoDataTimeout()
		{
			if (config.NoDataTimeout != TimeSpan.Zero) {
				try { CurrentNoDataTimeout?.CancelAfter(config.NoDataTimeout); }
				catch (ObjectDisposedException) { /* Being disposed or changed from another thread: either way: no timeout event will be fired */ }
			}
		}

		#endregion

		#region Fundamental Actions

		/// <summary>
		/// A fixed two-second pause, logged on both sides.
		/// </summary>
		private async Task ConnectingFailedDelayAsync()
		{
			RaiseDebugLog("Connecting failed: delay start");
			await Task.Delay(TimeSpan.FromSeconds(2));
			RaiseDebugLog("Connecting failed: delay stop");
		}

		/// <summary>
		/// Drops the timeout source, disposes the device and clears the target. It then forces a
		/// full collection and waits for pending finalizers, so the caller blocks until released
		/// device objects are finalized.
		/// </summary>
		private void DisconnectFromDevice()
		{
			SetNoDataTimeout(null);
			SetDeviceCurrentlyConnectedTo(null);
			ClearAddressToConnectTo();
			GC.Collect();
			try { GC.WaitForFullGCComplete(); } catch (NotImplementedException) { /* mono does not implement it */ }
			GC.WaitForPendingFinalizers();
		}

		#endregion

		#region Connection Usage

		/// <summary>
		/// Entered on Reachable. With no device held, it computes a reconnect status and
		/// transitions again from inside this hook, stopping the manager if that fails. With a
		/// device, it subscribes to its property changes and records its address and name.
		/// </summary>
		private void StartUsingConnection()
		{
			BleDevice currentlyConnectedTo = DeviceCurrentlyConnectedTo;
			if (currentlyConnectedTo == null) {
				try {
					BtManagerStatus reconnectStatus = GetReconnectInitialStatus(useInitialDeviceAddress: false);
					ChangeStatusTo(reconnectStatus);
				}
				catch (Exception ex) { RaiseErrorLog($"Failed to begin searching for the device! ({nameof(StartUsingConnection)})", ex); TryStop(); }
				return;
			}
			currentlyConnectedTo.PropertyChanged += CurrentDevice_PropertyChanged;
			SetLastDeviceInfo(currentlyConnectedTo.BluetoothAddressString, currentlyConnectedTo.DeviceName);
		}

		/// <summary>
		/// Unsubscribes before DisconnectFromDevice disposes the device. The disconnect runs even
		/// when no device is held.
		/// </summary>
		private void StopUsingConnection()
		{
			try
			{
				BleDevice currentlyConnectedTo = DeviceCurrentlyConnectedTo;
				if (null != currentlyConnectedTo)
				{
					currentlyConnectedTo.PropertyChanged -= CurrentDevice_PropertyChanged;
				}
			}
			catch (Exception ex)
			{
				RaiseErrorLog("Failed to stop notify timeout timer!", ex);
			}
			DisconnectFromDevice();
		}

		/// <summary>
		/// Acts only while Reachable. IsConnected turning false tears the connection down and
		/// re-enters the reconnect status; a DeviceName change updates last-device info. Any
		/// exception stops the whole manager.
		/// </summary>
		private void CurrentDevice_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			try
			{
				if (IsDisposed)
					return;
				if (Status_NoDisposeCheck != BtManagerStatus.Reachable)
					return;
				if (String.Equals(e.PropertyName, nameof(BleDevice.IsConnected), StringComparison.Ordinal)) {
					if (DeviceCurrentlyConnectedTo?.IsConnected == false) {
						// Disconnected
						RaiseErrorLog("Connection lost!");
						StopUsingConnection();
						BtManagerStatus reconnectStatus = GetReconnectInitialStatus(useInitialDeviceAddress: false);
						ChangeStatusTo(reconnectStatus);
					}
				}
				else if (String.Equals(e.PropertyName, nameof(BleDevice.DeviceName), StringComparison.Ordinal)) {
					BleDevice currentlyConnectedTo = DeviceCurrentlyConnectedTo;
					if (null != currentlyConnectedTo && ! currentlyConnectedTo.IsDisposed) {
						SetLastDeviceInfo(currentlyConnectedTo.BluetoothAddressString, currentlyConnectedTo.DeviceName);
					}
				}
			}
			catch (Exception ex) { RaiseErrorLog($"Failed to handle {nameof(BleDevice)}.{nameof(BleDevice.PropertyChanged)}!", ex); TryStop(); }
		}

		/// <summary>
		/// Acts only while Reachable, transitioning without an expected old status.
		/// </summary>
		private void OnNoDataTimeout()
		{
			try
			{
				if (IsDisposed)
					return;
				if (Status_NoDisposeCheck != BtManagerStatus.Reachable)
					return;
				RaiseErrorLog("No data timeout!");
				BtManagerStatus reconnectStatus = GetReconnectInitialStatus(useInitialDeviceAddress: false);
				ChangeStatusTo(reconnectStatus);
			}
			catch (Exception ex) { RaiseErrorLog($"Failed to handle {nameof(OnNoDataTimeout)}!", ex); TryStop(); }
		}

		/// <summary>
		/// The deadline is pushed before raising Notify, so time spent in Notify handlers counts
		/// toward the next interval.
		/// </summary>
		private void OnCharacteristicNotify(IBleCharacteristic characteristic, DateTimeOffset timestamp, IBleValue value)
		{
			ResetNoDataTimeout();
			RaiseNotify(timestamp, value);
		}

		#endregion

		#region Events

		/// <summary>
		/// The arguments are the prefixed message, the exception, then caller file, member and
		/// line.
		/// </summary>
		public event Action<string, Exception, string, string, int> DebugLog;
		public event Action<string, Exception, string, string, int> ErrorLog;
		public event Action<BtManagerStatus> StatusChanged;
		public event Action<DateTimeOffset, IBleValue> Notify;
		public event Action LastDeviceInfoChanged;

		/// <summary>
		/// Called on Dispose so subscribers are not kept alive or called after teardown.
		/// </summary>
		private void ClearMemberEvents()
		{
			DebugLog = null;
			ErrorLog = null;
			StatusChanged = null;
			Notify = null;
			LastDeviceInfoChanged = null;
		}

		/// <summary>
		/// Skips calls with an empty message and no exception. Handler exceptions go to the silent
		/// error log and never reach the status machine code.
		/// </summary>
		private void RaiseDebugLog(string message, Exception exception = null, [CallerFilePath] string file = "", [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
		{
			try
			{
				if (String.IsNullOrEmpty(message) && (exception == null))
					return;
				lock (logSync)
				{
					DebugLog?.Invoke(config.LogPrefix + " " + message, exception, file, member, line);
				}
			}
			catch (Exception ex) { Utils.ZennorioUtils.RaiseSilentErrorLog($"{config.LogPrefix} Failed to raise {nameof(DebugLog)} event!", ex); }
		}

		private void RaiseErrorLog(string message, Exception exception = null, [CallerFilePath] string file = "", [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
		{
			try
			{
				if (String.IsNullOrEmpty(message) && (exception == null))
					return;
				lock (logSync)
				{
					ErrorLog?.Invoke(config.LogPrefix + " " + message, exception, file, member, line);
				}
			}
			catch (Exception ex) { Utils.ZennorioUtils.RaiseSilentErrorLog($"{config.LogPrefix} Failed to raise {nameof(ErrorLog)} event!", ex); }
		}

		private void RaiseStatusChanged(BtManagerStatus newStatus)
		{
			try { StatusChanged?.Invoke(newStatus); }
			catch (Exception ex) { Utils.ZennorioUtils.RaiseSilentErrorLog($"{config.LogPrefix} Failed to raise {nameof(StatusChanged)} event!", ex); }
		}

		/// <summary>
		/// Null values are dropped before any handler sees them.
		/// </summary>
		private void RaiseNotify(DateTimeOffset timestamp, IBleValue value)
		{
			if (null == value)
				return;
			try { Notify?.Invoke(timestamp, value); }
			catch (Exception ex) { Utils.ZennorioUtils.RaiseSilentErrorLog($"{config.LogPrefix} Failed to raise {nameof(Notify)} event!", ex); }
		}

		private void RaiseLastDeviceInfoChanged()
		{
			try { LastDeviceInfoChanged?.Invoke(); }
			catch (Exception ex) { Utils.ZennorioUtils.RaiseSilentErrorLog($"{config.LogPrefix} Failed to raise {nameof(LastDeviceInfoChanged)} event!", ex); }
		}

		#endregion

		#region LastDeviceInfo

		/// <summary>
		/// A null tuple reads as (null, null).
		/// </summary>
		private static (string address, string name) Convert(Tuple<string, string> tuple) => (tuple?.Item1, tuple?.Item2);

		/// <summary>
		/// Stores null when both parts are empty: ("", "") becomes null, while (null, "Sensor")
		/// becomes a tuple.
		/// </summary>
		private static Tuple<string, string> Convert((string address, string name) t) => (! String.IsNullOrEmpty(t.address) || ! String.IsNullOrEmpty(t.name)) ? Tuple.Create(t.address, t.name) : null;

		/// <summary>
		/// Addresses compare case-insensitively and names ordinally: "AA" equals "aa", but "Sensor"
		/// differs from "sensor".
		/// </summary>
		private static bool AreEqual((string address, string name) t1, (string address, string name) t2) =>
			String.Equals(t1.address, t2.address, StringComparison.OrdinalIgnoreCase) && String.Equals(t1.name, t2.name, StringComparison.Ordinal);

		/// <summary>
		/// Returns a snapshot taken under the lock.
		/// </summary>
		public (string address, string name) LastDeviceInfo
		{
			get
			{
				lock (lastDeviceInfoLock)
				{
					return Convert(_lastDeviceInfo);
				}
			}
		}

		/// <summary>
		/// The event is raised after the lock is released, so handlers may read LastDeviceInfo.
		/// </summary>
		private void ClearLastDeviceInfo()
		{
			try
			{
				bool changed;
				lock (lastDeviceInfoLock) {
					var current = Convert(_lastDeviceInfo);
					changed = !AreEqual(current, (null, null));
					_lastDeviceInfo = null;
				}
				if (changed)
					RaiseLastDeviceInfoChanged();
			}
			catch (Exception ex)
			{
				RaiseErrorLog("Failed to clear LastDeviceInfo!", ex);
			}
		}

		/// <summary>
		/// Seeds the info with the configured address and no name. The delegate option yields
		/// (null, null), which is stored as null.
		/// </summary>
		private void SetLastDeviceInfo_OnStarting()
		{
			try
			{
				string newAddress = config.DeviceConnectOption == BleConnectionConfig.ConnectOption.ConnectIfAddressEqualsDesired ? config.DeviceAddress : null;
				bool changed;
				lock (lastDeviceInfoLock)
				{
					var newInfo = (address: String.IsNullOrEmpty(newAddress) ? null : newAddress, name: (string) null);
					var oldInfo = Convert(_lastDeviceInfo);
					changed = ! AreEqual(oldInfo, newInfo);
					if (changed)
					{
						_lastDeviceInfo = Convert(newInfo);
					}
				}
				if (changed)
					RaiseLastDeviceInfoChanged();
			}
			catch (Exception ex)
			{
				RaiseErrorLog("Failed to set LastDeviceInfo! (starting)", ex);
			}
		}

		/// <summary>
		/// The address is always replaced, while an empty new name keeps the old one. Example: old
		/// ("AA", "Sensor") with new ("aa", null) gives ("aa", "Sensor"), which compares equal, so
		/// no event is raised.
		/// </summary>
		private void SetLastDeviceInfo(string newAddress, string newName)
		{
			try
			{
				bool changed;
				lock (lastDeviceInfoLock)
				{
					var oldInfo = Convert(_lastDeviceInfo);
					var newInfo = (address: newAddress, name: String.IsNullOrEmpty(newName) ? oldInfo.name : newName);
					changed = ! AreEqual(oldInfo, newInfo);
					if (changed)
					{
						_lastDeviceInfo = Convert(newInfo);
					}
				}
				if (changed)
					RaiseLastDeviceInfoChanged();
			}
			catch (Exception ex)
			{
				RaiseErrorLog("Failed to set LastDeviceInfo!", ex);
			}
		}

		#endregion

		#region BT. Radio Cycling

		/// <summary>
		/// Tries the default radio first; only if that returns false does it block on the WinRT
		/// path. Errors are logged so the timer keeps running.
		/// </summary>
		private void OnBtRadioCycleTick()
		{
			try
			{
				RaiseDebugLog("Cycling Bluetooth radios.");
				if (!BluetoothRadio.TryCycleDefaultRadio(BtRadioOffDuration))
				{
					WinRT_CycleBtRadiosAsync().GetAwaiter().GetResult();
				}
			}
			catch (Exception ex)
			{
				RaiseErrorLog("Bluetooth radio cycling failed!", ex);
			}
		}

		/// <summary>
		/// Does nothing when disposed or when cycling is disabled.
		/// </summary>
		private void StartBtRadioCycleTimer_IfNotAlreadyRunning()
		{
			if (IsDisposed || !config.EnableBtRadioCycling) return;
			if (!btRadioCycleTimer.IsRunning) {
				RaiseDebugLog("Starting Bluetooth radio cycling timer.");
				btRadioCycleTimer.Restart(true);
			}
		}

		/// <summary>
		/// Mirrors the start guard; the stop is logged on every call while cycling is enabled.
		/// </summary>
		private void StopBtRadioCycleTimer()
		{
			if (IsDisposed || !config.EnableBtRadioCycling) return;
			RaiseDebugLog("Stopping Bluetooth radio cycling timer.");
			btRadioCycleTimer.Stop();
		}

		/// <summary>
		/// Cycles radios one at a time. Radios whose IsOn is null or false are skipped; each radio
		/// that is on is turned off, held off for BtRadioOffDuration, then turned back on.
		/// </summary>
		private async Task WinRT_CycleBtRadiosAsync()
		{
			var radios = await WinRtBtRadio.GetBluetoothRadios();
			foreach (var radio in radios)
			{
				if (radio.IsOn == null) {
					RaiseDebugLog($"Bluetooth radio \"{radio.Name}\" is disabled either from firmware or hardware: ignoring.");
				}
				else if (radio.IsOn == false) {
					RaiseDebugLog($"Bluetooth radio \"{radio.Name}\" was already off: ignoring.");
				} else {
					await radio.SetIsOnAsync(false);
					await Task.Delay(BtRadioOffDuration);
					await radio.SetIsOnAsync(true);
				}
			}
			// Result is void: exceptions are logged by the caller.
		}

		#endregion

		#region BleScannerListener

		/// <summary>
		/// The object registered with the shared scanner; it filters results and forwards them to
		/// the parent manager.
		/// </summary>
		private class BleScannerListener : IBleScannerListener
		{
			private readonly ReliableBleConnectionManager parent;

			internal BleScannerListener(ReliableBleConnectionManager _parent)
			{
				parent = _parent ?? throw new ArgumentNullException(nameof(_parent));
			}

			/// <summary>
			/// With the address option, only a case-insensitive match on the configured address
			/// counts. With the delegate option, the config's DeviceSearchMatch decides. Any other
			/// option rejects every device. Rejected devices are logged once per search.
			/// </summary>
			public bool IsRelevantDevice(IBleSearchResultItem device)
			{
				if (parent.config.DeviceConnectOption == BleConnectionConfig.ConnectOption.ConnectIfAddressEqualsDesired) {
					if (String.Equals(parent.config.DeviceAddress, device.BluetoothAddress, StringComparison.OrdinalIgnoreCase)) {
						return true;
					}
					if (parent.IsSeenForTheFirstTimeDuringCurrentSearch(device)) {
						parent.RaiseDebugLog($"device ignored: {device.LastNameSeen} ({device.BluetoothAddress}) due to address != {parent.config.DeviceAddress}.");
					}
					return false;
				}
				if (parent.config.DeviceConnectOption == BleConnectionConfig.ConnectOption.ConnectIfMatchesSearchDelegate) {
					if (parent.config.DeviceSearchMatch(device)) {
						return true;
					}
					if (parent.IsSeenForTheFirstTimeDuringCurrentSearch(device)) {
						parent.RaiseDebugLog($"device ignored: {device.LastNameSeen} ({device.BluetoothAddress}) due to search delegate.");
					}
					return false;
				}
				return false;
			}

			public void OnDeviceAdded(IBleSearchResultItem device) => parent.OnDeviceAdded(device);

			/// <summary>
			/// Removals are ignored; the connected device is watched through its own
			/// PropertyChanged instead.
			/// </summary>
			public void OnDeviceRemoved(IBleSearchResultItem device) {}

			/// <summary>
			/// Losing the radio moves only Searching to NoBluetooth. A radio reappearing is picked
			/// up by the periodic radio check.
			/// </summary>
			public void OnBluetoothRadioChanged(bool hasRadio)
			{
				if (!hasRadio) {
					parent.ChangeStatusTo(BtManagerStatus.NoBluetooth, expectedOldStatus: BtManagerStatus.Searching);
					// Since BT radio is checked periodically, no need to do additional check here.
				}
			}
		}

		#endregion

		#region Fields

		/// <summary>
		/// Kept as ints because the Interlocked calls here operate on int.
		/// </summary>
		private int _isDisposed;   // Interlocked value
		private int _currentStatus;  // Interlocked value

		/// <summary>
		/// Addresses already logged as ignored in the current search. It is locked on itself, and
		/// its comparer matches the case-insensitive address checks.
		/// </summary>
		private readonly HashSet<string> bleAddressesIgnoredDuringCurrentSearch = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

		private readonly ThreadSafeTimer btRadioCheckTimer;
		/// <summary>
		/// Serializes Start and Stop.
		/// </summary>
		private readonly object startStopLock = new object();

		private readonly IBleScannerListener bleScannerListener;

		/// <summary>
		/// Read and written only through the atomic helpers above, never directly.
		/// </summary>
		private string _addressToConnectTo;  // Interlocked value
		private BleDevice _deviceCurrentlyConnectedTo;  // Interlocked value
		private CancellationTokenSource _noDataTimeout;  // Interlocked value

		private int currentConnectToDeviceCount = 0;

		/// <summary>
		/// Null means no info; read and written only under lastDeviceInfoLock.
		/// </summary>
		private Tuple<string, string> _lastDeviceInfo;
		private readonly object lastDeviceInfoLock = new object();

		private readonly ThreadSafeTimer btRadioCycleTimer;

		#endregion
	}
}

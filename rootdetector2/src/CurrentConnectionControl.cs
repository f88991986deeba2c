/*
 * Lets the user choose a device from a combo box and open or close it through the assigned
 * CommunicationManager, showing its status in a coloured label. Open and close run on thread-pool
 * tasks, and every control change goes through TryBeginInvokeIfRequired, so the helpers here can
 * be called from those tasks. The manager's StatusChanged event drives the status label, whose Tag
 * keeps the translation key so UpdateTranslations can re-translate it later. The combo items and
 * their flags are guarded by serialDevicesLock, and CanOpen is an interlocked flag that other
 * threads can read.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Zennorio.Log;
using Zennorio.WinForms.Utils;

namespace rootdetector2 {
	public partial class CurrentConnectionControl : UserControl {
		/// <summary>
		/// A value of 1 means opening is allowed. The background tasks write it, so it is accessed
		/// only through CanOpen.
		/// </summary>
		private int _canOpen = 1; // Int because of Interlocked
		/// <summary>
		/// Guards the combo items and their DeviceInfo flags. Methods named _Unlocked expect the
		/// caller to already hold this lock.
		/// </summary>
		private readonly object serialDevicesLock = new object();

		public CurrentConnectionControl() {
			InitializeComponent();
		}

		private void CurrentConnectionControl_Load(object sender, EventArgs e)
		{
			UpdateTranslations();

			// At design time the layout is left as the designer built it. At run time the control
			// starts in the closed state, with the open button shown.
			if (LicenseManager.UsageMode != LicenseUsageMode.Designtime)
				UpdateVisibility(true);
		}

		internal void UpdateTranslations() {
			// Without a current language nothing is translated and the designer texts stay.
			if (MainForm.CurrentLanguage == null)
				return;

			openButton.Text = Translations.Get("buttonOpen") ?? "Open";
			closeButton.Text = Translations.Get("buttonClose") ?? "Close";
			noBluetoothWarningLabel.Text = Translations.Get("SerialDeviceStatus_WaitingForBluetooth") ?? "Bluetooth off";

			// The Tag holds the key set in OnStatusChanged. If there is no key, or it has no
			// translation, the current status text is kept.
			string statusTag = (string) statusLabel.Tag;

			string newStatusText = null;
			if (!String.IsNullOrEmpty(statusTag))
				newStatusText = Translations.Get(statusTag);

			if (!String.IsNullOrEmpty(newStatusText))
				statusLabel.Text = newStatusText;
		}

		internal CommunicationManager CurrentManager {
			get => _currentManager;
			// Moves the StatusChanged subscription from the old manager to the new one. Assigning
			// the same manager returns early, so the handler is never attached twice, and
			// assigning null only detaches.
			set {
				if (_currentManager == value)
					return;

				if (_currentManager != null)
					_currentManager.StatusChanged -= OnStatusChanged;

				_currentManager = value;

				if (_currentManager != null)
					_currentManager.StatusChanged += OnStatusChanged;
			}
		}
		private CommunicationManager _currentManager;

		/// <summary>
		/// Maps each status to a translation key (kept in Tag), fallback text and colour option. An
		/// unknown status throws inside the callback, where it is logged as #1. Failures of the
		/// scheduling call itself are logged as #2.
		/// </summary>
		private void OnStatusChanged(SerialCommunication.SerialDeviceStatus newStatus) {
			try {
				this.TryBeginInvokeIfRequired(() => {
					try {
						if (newStatus == SerialCommunication.SerialDeviceStatus.Closed) {
							statusLabel.Tag = "SerialDeviceStatus_Closed";
							statusLabel.Text = Translations.Get("SerialDeviceStatus_Closed") ?? "Inactive";
							statusLabel.Status = StatusLabel.StatusOption.Disabled;
						}
						else if (newStatus == SerialCommunication.SerialDeviceStatus.WaitingForBluetooth) {
							statusLabel.Tag = "SerialDeviceStatus_WaitingForBluetooth";
							statusLabel.Text = Translations.Get("SerialDeviceStatus_WaitingForBluetooth") ?? "Bt. off";
							statusLabel.Status = StatusLabel.StatusOption.Error;
						}
						else if (newStatus == SerialCommunication.SerialDeviceStatus.Connecting) {
							statusLabel.Tag = "SerialDeviceStatus_Connecting";
							statusLabel.Text = Translations.Get("SerialDeviceStatus_Connecting") ?? "Connecting";
							statusLabel.Status = StatusLabel.StatusOption.Warning;
						}
						else if (newStatus == SerialCommunication.SerialDeviceStatus.Opened) {
							statusLabel.Tag = "SerialDeviceStatus_Opened";
							statusLabel.Text = Translations.Get("SerialDeviceStatus_Opened") ?? "Reading";
							statusLabel.Status = StatusLabel.StatusOption.OK;
						}
						else if (newStatus == SerialCommunication.SerialDeviceStatus.Closing) {
							statusLabel.Tag = "SerialDeviceStatus_Closing";
							statusLabel.Text = Translations.Get("SerialDeviceStatus_Closing") ?? "Disconnecting";
							statusLabel.Status = StatusLabel.StatusOption.Warning;
						}
						else
							throw new ArgumentException($"Invalid BLE status: {newStatus}!");
					}
					catch (Exception ex) {
						FLog.Error("Failed to handle CommunicationManager.StatusChanged event! (#1)", ex);
					}
				}, false);
			}
			catch (Exception ex) {
				FLog.Error("Failed to handle CommunicationManager.StatusChanged event! (#2)", ex);
			}
		}

		private void openButton_Click(object sender, EventArgs e) {
			SerialCommunication.DeviceInfo device = null;
			// If there is no manager or no selection, the method returns before any control is
			// disabled, so the UI stays usable.
			try {
				var manager = CurrentManager;
				if (manager == null)
					return;

				var selectedDevice = SelectedSerialDevice_CallFromUI;
				if (selectedDevice == null)
					return;

				device = selectedDevice;

				SetEnabled(openButton, false);
				SetEnabled(comboBox, false);
				CanOpen = false;

				UpdateVisibility(false);
			}
			catch (Exception ex) {
				MainForm.HandleException(ex);
			}

			// Re-reads CurrentManager, so a null manager counts as failure. On success the UI
			// stays in the open state (close shown, combo disabled, CanOpen false). On failure it
			// returns to the closed state. The open button is re-enabled in both cases because it
			// is hidden after a success.
			Task.Run(() => {
				bool success = CurrentManager?.TryOpenPort(device) ?? false;

				UpdateVisibility(!success);
				SetEnabled(openButton, true);
				SetEnabled(comboBox, !success);
				CanOpen = !success;

				// After each open attempt, the active flag is cleared on all listed devices.
				this.TryBeginInvokeIfRequired(() => RemoveActiveDeviceFlags_CallFromUI(), false);
			});
		}

		private void closeButton_Click(object sender, EventArgs e) {
			// The close button stays disabled until TryClosePort returns. The UI then goes back to
			// the closed state whatever the result.
			SetEnabled(closeButton, false);

			Task.Run(() => {
				CurrentManager?.TryClosePort();


				UpdateVisibility(true);
				SetEnabled(closeButton, true);
				SetEnabled(comboBox, true);
				CanOpen = true;
			});
		}

		internal void PerformCloseButtonClick_CallFromUI() {
			// Clicks only while enabled, so a close already running is not started again.
			if (closeButton.Enabled)
				closeButton.PerformClick();
		}

		private void SetEnabled(Control ctrl, bool enabled) {
			this.TryBeginInvokeIfRequired(() => {
				try {
					ctrl.Enabled = enabled;
				}
				catch (Exception ex) {
					MainForm.HandleException(ex);
				}
			}, false);
		}

		/// <summary>
		/// true shows open and hides status and close; false does the reverse. The combo spans
		/// columns 1–2 and open moves to column 3, the same column as close; only one of them is
		/// visible at a time. Each call also clears the no-Bluetooth warning.
		/// </summary>
		private void UpdateVisibility(bool showOpenBtn) {
			this.TryBeginInvokeIfRequired(() => {
				try {
					statusLabel.Visible = !showOpenBtn;
					openButton.Visible = showOpenBtn;
					closeButton.Visible = !showOpenBtn;

					tableLayoutPanel.SetColumnSpan(comboBox, 2);
					tableLayoutPanel.SetColumn(openButton, 3);

					ShouldShowNoBtWarningLabel_CallFromUI = false;
				}
				catch (Exception ex) {
					MainForm.HandleException(ex);
				}
			}, false);
		}

		public bool CanOpen {
			// Exchanging 0 for 0 leaves the value unchanged and serves as an atomic read.
			get => Interlocked.CompareExchange(ref _canOpen, 0, 0) != 0;
			private set => Interlocked.Exchange(ref _canOpen, value ? 1 : 0);
		}

		internal void AppendOrUpdateSerialDevices_CallFromUI(SerialCommunication.DeviceInfo[] newDeviceList) {
			lock (serialDevicesLock) {
				AppendOrUpdateComboBoxItems_Unlocked_CallFromUI(newDeviceList);
			}
		}

		internal SerialCommunication.DeviceInfo SelectedSerialDevice_CallFromUI {
			get {
				lock (serialDevicesLock)
					return (SerialCommunication.DeviceInfo) comboBox.SelectedItem;
			}
			// Null clears the selection. A device equal under == to an existing item selects that
			// item; otherwise the value is appended and then selected.
			set {
				lock (serialDevicesLock) {
					if (value == null) {
						comboBox.SelectedItem = null;
						return;
					}

					var items = GetComboBoxItems_Unlocked_CallFromUI();

					var serialDevice = items.FirstOrDefault(i => i == value);

					if (serialDevice != null) {
						comboBox.SelectedItem = serialDevice;
						return;
					}

					AppendOrUpdateComboBoxItems_Unlocked_CallFromUI(new[] { value });
					comboBox.SelectedItem = value;
				}
			}
		}

		/// <summary>
		/// Returns the first BLE item flagged as the last one opened, or null.
		/// </summary>
		internal SerialCommunication.DeviceInfo LastBleDeviceOpened_CallFromUI {
			get {
				lock (serialDevicesLock)
					return GetComboBoxItems_Unlocked_CallFromUI().FirstOrDefault(d => d.IsBle && d.IsLastBleDeviceOpened);
			}
			set {
				// Null passes this check, because both null-conditional comparisons are false.
				// Only BLE values flagged as last-opened go on.
				if (value?.IsBle == false || value?.IsLastBleDeviceOpened == false)
					return;

				lock (serialDevicesLock) {
					var items = GetComboBoxItems_Unlocked_CallFromUI();

					// Null clears the last-opened flag on every item.
					if (value == null) {
						foreach (var item in items) {
							item.IsLastBleDeviceOpened = false;
						}

						return;
					}

					var device = items.FirstOrDefault(i => i == value);

					if (device != null) {
						device.IsLastBleDeviceOpened = value.IsLastBleDeviceOpened;
						return;
					}

					AppendOrUpdateComboBoxItems_Unlocked_CallFromUI(new[] { value });
				}
			}
		}

		private void RemoveActiveDeviceFlags_CallFromUI() {
			lock (serialDevicesLock) {
				var items = GetComboBoxItems_Unlocked_CallFromUI();

				foreach (var item in items)
					item.IsDeviceActive = false;

				comboBox.RefreshItems();
				UpdateComboBoxDropDownWidth_Unlocked_CallFromUI();
			}
		}

		private SerialCommunication.DeviceInfo[] GetComboBoxItems_Unlocked_CallFromUI() =>
			comboBox.Items.Cast<SerialCommunication.DeviceInfo>().ToArray();

		/// <summary>
		/// Items matched with == take the new name and active flag. Items missing from the new list
		/// are marked inactive but kept. Unmatched new devices are appended at the end.
		/// </summary>
		private void AppendOrUpdateComboBoxItems_Unlocked_CallFromUI(SerialCommunication.DeviceInfo[] newDeviceList) {
			comboBox.SuspendLayout();
			comboBox.BeginUpdate();
			try {
				// Regular devices go first, otherwise some device names can be rearranged if first a maybe-to-be-removed device is appended and then updated
				if (comboBox.Items.Count == 0)
					newDeviceList = newDeviceList.Where(d => !d.IsBle).Concat(newDeviceList.Where(d => d.IsBle && d.IsLastBleDeviceOpened)).Concat(newDeviceList.Where(d => d.IsBle && !d.IsLastBleDeviceOpened)).ToArray();

				var items = GetComboBoxItems_Unlocked_CallFromUI();

				newDeviceList.Select(newInfo => (newInfo, comboInfo: items.FirstOrDefault(comboInfo => comboInfo == newInfo)))
				             .Where(t => t.comboInfo != null)
				             .ToList()
				             .ForEach(t => {
					             t.comboInfo.UpdateNameFrom(t.newInfo);
					             t.comboInfo.IsDeviceActive = t.newInfo.IsDeviceActive;
				             });

				items.Select(comboBoxInfo => (comboBoxInfo, newDeviceList.FirstOrDefault(devInfo => devInfo == comboBoxInfo)))
				     .Where(t => t.Item2 == null)
				     .ToList()
				     .ForEach(t => t.Item1.IsDeviceActive = false);

				comboBox.Items.AddRange(newDeviceList.Where(newInfo => items.FirstOrDefault(comboInfo => comboInfo == newInfo) == null).ToArray());


				// Refreshes the items so renamed entries show their new text.
				comboBox.RefreshItems();
				UpdateComboBoxDropDownWidth_Unlocked_CallFromUI();
			}
			finally {
				comboBox.EndUpdate();
				comboBox.ResumeLayout();
			}
		}

		/// <summary>
		/// The width only grows, starting from the current DropDownWidth. The scrollbar width is
		/// added when the items exceed MaxDropDownItems, e.g. 10 items with a maximum of 8.
		/// </summary>
		private void UpdateComboBoxDropDownWidth_Unlocked_CallFromUI() {
			var width = comboBox.DropDownWidth;

			using (var graphics = comboBox.CreateGraphics()) {
				var font = comboBox.Font;
				var vertScrollWidth = comboBox.Items.Count > comboBox.MaxDropDownItems ? SystemInformation.VerticalScrollBarWidth : 0;

				foreach (var item in GetComboBoxItems_Unlocked_CallFromUI()) {
					var newWidth = (int) graphics.MeasureString(item.ToString(), font).Width + vertScrollWidth;
					width = Math.Max(width, newWidth);
				}

				comboBox.DropDownWidth = width;
			}
		}

		/// <summary>
		/// The nullable backing field makes the first assignment always apply, even false. The
		/// label is shown only while the flag is set and the open button is visible.
		/// </summary>
		internal bool ShouldShowNoBtWarningLabel_CallFromUI {
			get => _shouldShowNoBtWarningLabel_CallFromUI ?? false;
			set {
				if (_shouldShowNoBtWarningLabel_CallFromUI == value)
					return;

				_shouldShowNoBtWarningLabel_CallFromUI = value;

				bool shouldBeVisible = (_shouldShowNoBtWarningLabel_CallFromUI ?? false) && openButton.Visible;

				noBluetoothWarningLabel.Visible = shouldBeVisible;
			}
		}
		private bool? _shouldShowNoBtWarningLabel_CallFromUI;

		/// <summary>
		/// Forwards the combo's DropDown as this control's DropDown event; it is skipped once the
		/// control is disposed.
		/// </summary>
		private void comboBox_DropDown(object sender, EventArgs e) {
			try {
				if (IsDisposed)
					return;

				DropDown?.Invoke();
			}
			catch (Exception ex) {
				MainForm.HandleException(ex);
			}
		}

		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public event Action DropDown;
		private void ReleaseDropDownEventHandlers() {
			DropDown = null;
		}

		protected override void Dispose(bool disposing) {
			if (disposing && (components != null)) {
				components.Dispose();
				// Handlers are dropped only in the branch where components exist.
				ReleaseDropDownEventHandlers();
			}

			base.Dispose(disposing);
		}
	}
}

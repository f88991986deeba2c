/*
 * Main window of a root-mapping measurement tool. Time values from a connected device pass through
 * the reader built in the constructor into dataReceiveInt, which collects them as pending times.
 * The Store button turns those pending times into a measurement on the ring selected in the rings
 * grid. The open project (currentProject) is the shared state: selection in dataGridViewRings
 * defines CurrentRing, and that drives the measurements grid, the map control and the polar
 * velocity chart. Edits flow through OnProjectChanged, then OnSelectedRingChanged, then
 * OnCurrentRingModified, then UpdateMeasurementsTable and UpdateChart. The file also handles new,
 * open, save, Excel export, recent files, language, window position and error reporting.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Globalization;
using System.Diagnostics;
using System.Threading;
using Zennorio.WinForms.Utils;
using UnitsNet;
using rootdetector2.Model;
using Config.Net;
using Zennorio.Log;
using Zennorio.Utils;
using ScottPlot.WinForms;
using ScottPlot;
using ScottPlot.Plottables;
using SerialCommunication;
using System.Threading.Tasks;
using Microsoft.Win32;
using Zennorio.Updater2.Gui;
using Zennorio.Updater2;
using Zennorio.Gui;
using System.ComponentModel;
using static rootdetector2.InterProcessComm;
using ClosedXML.Excel;
using Zennorio.SerialPort;
using Zennorio.SerialPort.Zennorio3D;
using System.Diagnostics.CodeAnalysis;
using Zennorio.Bluetooth.Reflection;
using static rootdetector2.Translations;
using Angle = UnitsNet.Angle;
using Color = System.Drawing.Color;
using Image = System.Drawing.Image;
using Label = System.Windows.Forms.Label;
using Rectangle = System.Drawing.Rectangle;
using Font = System.Drawing.Font;
using FontStyle = System.Drawing.FontStyle;

namespace rootdetector2
{
	/// <summary>
	/// The single main window. The constructor stores it in the static Instance so that static
	/// helpers such as HandleException and the CurrentLanguage setter can reach it.
	/// </summary>
	public class MainForm : Form
	{
		internal const int ProjectFormatVersion = 2;


		/// <summary>
		/// Owns the device connection. Its device-list and open events are handled in the
		/// constructor, and its data callback is pointed at the reader in MainForm_Load.
		/// </summary>
		internal readonly CommunicationManager comm;
		/// <summary>
		/// Passes received data on as time values to dataReceiveInt and as device status to
		/// OnMetadataReceived. It is only hooked to comm.dataReceiveCallback in MainForm_Load, so
		/// nothing arrives before the form loads.
		/// </summary>
		private readonly ZennorioReader/*!*/ zennorioReader;
		/// <summary>
		/// Can be null when LoadSettings failed, so the code here checks for null before reading or
		/// writing it.
		/// </summary>
		internal readonly IRootDetectorSettings settings;
		private readonly Receiver ipcReceiver;
		/// <summary>
		/// The project being edited. New and open replace it as a whole, and the FLog.Logging
		/// handler appends every passed log entry to its embedded log.
		/// </summary>
		internal Project currentProject = Project.CreateNew();
		/// <summary>
		/// Absolute path of the file last saved or opened, or null for an unsaved project. When it
		/// is null, Save falls back to the Save As dialog and the title shows the unnamed project
		/// name.
		/// </summary>
		internal string currentProjectFilePath;
		/// <summary>
		/// Drives the "*" in the title and the save prompt. MarkProjectAsModified sets it; a
		/// successful save, an open or a new project clears it.
		/// </summary>
		private bool isProjectModified;
		/// <summary>
		/// Pending times in microseconds for the next measurement. It is kept index-aligned with
		/// listBoxTime items, so removing by the list box index removes the same value here.
		/// </summary>
		private List<int>/*!*/ timesUs;
		private IContainer components;
		private RichTextBox richTextBoxLogs;
		private ListBox listBoxTime;
		private Label labelRadius;
		private Label labelAngle;
		private Button buttonStore;
		private MenuStrip menuStrip1;
		private ToolStripMenuItem fileToolStripMenuItem;
		private ToolStripMenuItem openToolStripMenuItem;
		private ToolStripMenuItem saveToolStripMenuItem;
		private ToolStripMenuItem exitToolStripMenuItem;
		private Label labelBaseAngle;
		private Label labelN;
		private Label labelStep;
		private Label labelVmin;
		private Label labelVmax;
		private Label labelLogs;
		private Button buttonDeleteSelectedTime;
		private Button buttonDeleteSelectedRow;
		internal CurrentConnectionControl connectionControl;
		private ToolStripMenuItem helpToolStripMenuItem;
		private ToolStripMenuItem sendLogsToolStripMenuItem;
		private Panel separatorPanel;
		private DataGridView dataGridViewMeasurements;
		private Button buttonDeleteLastRow;
		private ComboBox languagesComboBox;
		private CheckBox checkBoxAutoIncrement;
		private Label labelRootCollarDiameter;
		private TextBox textBoxAngle;
		private Button buttonDeleteAllTimes;
		private CheckBox drawFutureMeasurementLocationsCheckBox;
		private string[] recentProjectFilePaths = Array.Empty<string>();
		private RenderControl renderControl;
		private ToolStripMenuItem newProjectToolStripMenuItem;
		private ToolStripMenuItem saveAsToolStripMenuItem;
		private GroupBox groupBoxTree;
		private GroupBox groupBoxRings;
		private GroupBox groupBoxLocation;
		private GroupBox groupBoxCurrentRing;
		private DataGridView dataGridViewRings;
		private Button buttonRemoveRing;
		private GroupBox groupBoxTime;
		private TextBox textBoxRadius;
		private TextBox textBoxBaseAngle;
		private TextBox textBoxStep;
		private ZennorioNumericUpDown numericUpDownVmin;
		private ZennorioNumericUpDown numericUpDownVmax;
		private ZennorioNumericUpDown numericUpDownRootCollarDiameter;
		private ZennorioNumericUpDown numericUpDownN;
		internal DataGridViewTextBoxColumn distanceColumn;
		internal DataGridViewTextBoxColumn angleColumn;
		internal DataGridViewTextBoxColumn timeColumn;
		internal DataGridViewTextBoxColumn velocityColumn;
		internal DataGridViewTextBoxColumn numColumn;
		internal DataGridViewTextBoxColumn errorColumn;
		private Button buttonEditRing;
		private DataGridViewTextBoxColumn ringRadiusColumn;
		private BatteryControl batteryControl;
		private ToolStripSeparator aboveExcelExportToolStripSeparator;
		private ToolStripMenuItem showManualToolStripMenuItem;
		private ToolStripMenuItem excelExportToolStripMenuItem;
		private ToolStripSeparator aboveExitToolStripSeparator;
		private TabControl tabControl;
		private TabPage tabPageRootMap;
		private TabPage tabPageVelocityChart;
		private FormsPlot formsPlot;
		private Button exportChartButton;
		private Button buttonAddRing;
		/// <summary>
		/// Nesting counter for suppressing the measurements grid's SelectionChanged handler; any
		/// value above zero means suppressed. Suppress and Restore calls must come in pairs, so
		/// callers put Restore in finally blocks.
		/// </summary>
		private int dgvMeasurementsSelectionChangedSuppressCount;
		/// <summary>
		/// Current re-entry depth of IsValidVMinMax, which limits how far the two speed validators
		/// revalidate each other.
		/// </summary>
		private int vMinMaxValidationDepth = 0;

		public MainForm()
		{
			// Set before anything else, so that HandleException and the language setter work even
			// for failures later in construction.
			Instance = this;

			// Logging is configured before the controls exist, so errors during the rest of
			// construction are written to the logs folder under the app data directory.
			FLog.DirPath = Path.GetFullPath(Path.Combine(GetAppDirectory(), "logs"));
			FLog.FileNamePrefix = "rd2log_";
			FLog.ExceptionFormatter = static ex => RootDetector2ErrorReport.Print(ex);
			FLog.LogFileOpened += (filePath, timestamp) => {
				string utcOffsetStr = DateTime.Now.ToString(" K", CultureInfo.InvariantCulture).Trim();
				FLog.Debug("Log file opened. App version: " + VersionString + ". UTC offset: " + utcOffsetStr);
			};
			// Every log entry is also copied into the current project's embedded log file. Any
			// exception in here is swallowed, so a logging call can never throw back into the
			// caller.
			FLog.Logging += logEntry => {
				try {
					if (logEntry.Message?.StartsWith("[BLE]", StringComparison.Ordinal) ?? false)
						if (!BluetoothRadio.HasDefaultRadio())
							return; // HACK: Currently the Bluetooth Classic SPP (Serial Port Profile) returns the "[BLE]" prefix as well, so we filter those logs out.

					currentProject?.AppendToLatestEmbeddedLogFile(logEntry);
				} catch {}
			};
			FLog.CompressCsvFiles();
			ZennorioUtils.SilentErrorLog += t => FLog.Debug("["+t.area+"] "+t.message, t.exception, t.file, t.member, t.line);
			AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
			Application.ThreadException += Application_ThreadException;
			TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;

			WinFormsUtils.SetDefaultAutoScale(AutoScaleMode.Font, new SizeF(6, 13));

			// The controls must exist before the lines below set their values, validators and
			// handlers.
			InitializeComponent();

			comm = new CommunicationManager();
			// The reader reports times to dataReceiveInt and device status to OnMetadataReceived.
			// Both marshal their UI work through TryBeginInvokeIfRequired.
			zennorioReader = new ZennorioReader(dataReceiveInt, OnMetadataReceived);
			timesUs = new List<int>();

			// Settings may be null here. LoadCurrentLanguage then falls back to the current OS
			// culture, and the window rect is not restored.
			settings = LoadSettings();
			LoadCurrentLanguage(settings);
			FillLanguageComboBox();
			comm.settings = settings;

			// The saved position and size are applied before the window is first shown.
			LoadWindowRect(this, settings, beforeFormLoad: true);

			textBoxRadius.Clear();
			textBoxBaseAngle.Clear();
			textBoxStep.Clear();

			// The diameter is checked against the smallest ring radius; with no rings, any value
			// passes. See IsValidRootCollarDiameter.
			numericUpDownRootCollarDiameter.ValueValidator = IsValidRootCollarDiameter;
			numericUpDownRootCollarDiameter.Value  = (decimal/*!*/)Project.DefaultRootCollarDiameter.Meters;
			numericUpDownN.Value                   = 0;
			numericUpDownVmin.Value                = (decimal/*!*/)Project.DefaultVMin.MetersPerSecond;
			numericUpDownVmax.Value                = (decimal/*!*/)Project.DefaultVMax.MetersPerSecond;
			// Each speed validator also revalidates the other box, so fixing one value can clear
			// the error shown on the other. See IsValidVMinMax.
			numericUpDownVmin.ValueValidator       = value => IsValidVMinMax(value, isVmin: true);
			numericUpDownVmax.ValueValidator       = value => IsValidVMinMax(value, isVmin: false);

			// The ValueChanged handlers for the boxes set above mark the project modified whenever
			// they run with a value, so the flag is reset after all defaults are in place.
			isProjectModified                      = false;

			comm.DisplayWindow = richTextBoxLogs;
			connectionControl.CurrentManager = comm;

			// The map starts with the same speed range as the boxes; later changes reach it
			// through the ValueChanged handlers.
			renderControl.VMin                     = (/*!*/double)numericUpDownVmin.Value.Value;
			renderControl.VMax                     = (/*!*/double)numericUpDownVmax.Value.Value;
			renderControl.DrawFutureMeasurements   = drawFutureMeasurementLocationsCheckBox.Checked;
            // The map asks before each paint whether all three numeric boxes hold valid values.
            // See CanRender.
            renderControl.CanRenderCallback        = () => CanRender;

			// Stays hidden until the device sends metadata, which OnMetadataReceived turns into a
			// voltage and percentage.
			batteryControl.Visible                 = false;

			// Device list changes can arrive on any thread, so the combo box refresh is marshalled
			// to the UI thread. Failures are only logged.
			comm.DevicesChanged += () => this.TryBeginInvokeIfRequired(() => { try {
				connectionControl.AppendOrUpdateSerialDevices_CallFromUI(comm.GetAvailableDevices());
			} catch (Exception ex) { FLog.Warn("Failed to update available serial devices combo box!", ex); } });

			connectionControl.DropDown += () => { try {
				connectionControl.AppendOrUpdateSerialDevices_CallFromUI(comm.GetAvailableDevices());
			} catch (Exception ex) { FLog.Warn("Failed to update available serial devices combo box!", ex); } };

			// A BLE device is remembered as the last one opened, and any other device clears that
			// entry. The battery display is hidden until the new device reports metadata.
			comm.AfterOpenSuccess += (device) => this.TryBeginInvokeIfRequired(() => { try {
				connectionControl.LastBleDeviceOpened_CallFromUI = device.IsBle ? device : null;
				batteryControl.Visible = false; }
			catch (Exception ex) { FLog.Warn("Failed to add last device opened to combo box!", ex); }});

			// Radio changes are ignored while a connection is open, so the device list and the
			// no-Bluetooth warning do not change during a session.
			BluetoothRadioCheck.HasRadioChanged = (hasRadio) => {
				if (comm == null || comm.IsDisposed || comm.CurrentSerialConnection.IsOpen)
					return;
				this.TryBeginInvokeIfRequired(() => { try {
					connectionControl.ShouldShowNoBtWarningLabel_CallFromUI = !hasRadio;
					connectionControl.AppendOrUpdateSerialDevices_CallFromUI(comm.GetAvailableDevices());
				} catch (Exception ex) { HandleException(ex); } });
			};

			bool mustCloseNow;
			// ShowUpdater returns false only when a downloaded installer was started. The process
			// then exits at once, before the rest of setup runs.
			if (!ShowUpdater(out mustCloseNow)) { Environment.Exit(0); return; }
			// A failure here is only logged, and startup continues.
			if (!ZennorioUtils.TrySetWin11BluetoothDiscoveryModeToAdvanced(out var fe)) FLog.Error("Failed to set Bluetooth discovery mode!", fe);

			WinFormsUtils.UnhandledException += t => {
				FLog.Error("Unhandled exception in Zennorio.WinForms.Utils!", t.exception, t.file, t.member, t.line);
				HandleException(t.exception);
			};

			// Lets another process send a file path to open (see
			// InterProcessReceiver_MessageReceived). If creating it fails, the app runs without it
			// and ipcReceiver stays null.
			try {
				ipcReceiver = new Receiver("zennorio_pullingview_2199355a6cfe49c88d727a9b73188fe3");
				ipcReceiver.MessageReceived += InterProcessReceiver_MessageReceived;
			} catch (Exception ex) {
				FLog.Error("Failed to listen for IPC messages!", ex);
			}
		}

		internal static MainForm/*!*/ Instance { get; private set; }

		/// <summary>
		/// The task's exception is reported first and then marked observed.
		/// </summary>
		private void TaskScheduler_UnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs ex) {
			try {
				if (ex.Exception != null) HandleException(ex.Exception);
				ex.SetObserved();
			} catch (Exception ex2) {
				FLog.Error("Failed to handle TaskScheduler.UnobservedTaskException!", ex2);
			}
		}

		/// <summary>
		/// Reads the embedded version resource again on every access. ShowUpdater parses the result
		/// as a System.Version, so the resource must hold a plain version number.
		/// </summary>
		public static string/*!*/ VersionString {
			get {
				using (var sr = new StreamReader(System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("version.txt"))) {
					return sr.ReadToEnd().Trim();
				}
			}
		}

		/// <summary>
		/// Values of 30 or less are dropped. Accepted values are added to listBoxTime and timesUs
		/// in the same UI callback, which keeps both lists aligned, and the Store and delete
		/// buttons are refreshed.
		/// </summary>
		private void dataReceiveInt(int number)
		{
			if (number <= 30) return;
			this.TryBeginInvokeIfRequired(() => { try {
				this.listBoxTime.Items.Add(number.ToString());
				this.timesUs.Add(number);
				this.buttonStore.Enabled = CanClickStoreButton;
				UpdateTimeListboxDeleteButtons();
			} catch (Exception ex) { HandleException(ex); } });
			
			// The sound depends on timesUs.Count as read at this point: below 3 plays the plain
			// ding, 3 or more the higher one.
			int count = this.timesUs.Count;
			if (count < 3)
				SoundPlayer.BeginPlayDing();
			else
				SoundPlayer.BeginPlayDingHigh();
		}

		/// <summary>
		/// Battery level arrives in tenths of a volt. Above 85 shows 100 %, 80 to 85 shows 50 %,
		/// and anything lower shows 0 %. Example: 82 becomes 8.2 V at 50 %.
		/// </summary>
		private void OnMetadataReceived(F3DMetadata/*!*/ metadata) {
			try {
				int batteryDecivolts = metadata.Battery;
				double chargeInVolts = batteryDecivolts / 10d;

				int percentage = 0;
				if (batteryDecivolts > 85)
					percentage = 100;
				else if (batteryDecivolts >= 80)
					percentage = 50;
				else
					percentage = 0;

				// The values are computed on the calling thread; only the control update is
				// marshalled to the UI thread.
				this.TryBeginInvokeIfRequired(() => {
					try {
						this.batteryControl.Set(chargeInVolts, percentage);
						this.batteryControl.Visible = true;
					}
					catch (Exception ex) { HandleException(ex); }
				});
			}
			catch (Exception ex) { HandleException(ex); }
		}

		/// <summary>
		/// Storing needs at least one pending time and a value in N. With no ring selected it is
		/// allowed, because buttonStore_Click then creates a ring. Rings with an angle override
		/// refuse. Otherwise the unnormalized angle for N must not be too large for the ring, which
		/// is exactly the case where OnCurrentRingModified clears the angle box.
		/// </summary>
		private bool CanClickStoreButton {
			get {
				bool hasNonzeroCount = timesUs?.Count > 0 && numericUpDownN.Value.HasValue;
				if (!hasNonzeroCount) return false;

				var ring = CurrentRing;
				if (ring == null) return true; // OK to add!
				if (ring.HasAngleOverride) return false;
                int numSteps = (/*!*/int)numericUpDownN.Value.GetValueOrDefault();

                var angle = ring.GetAngle(numSteps, normalize: false);
                return !ring.IsRawAngleTooLarge(angle);
			}
		}

		private void buttonStore_Click(object sender, EventArgs e)
		{
			try {
				if (!CanClickStoreButton) return; // Belt and suspenders.
				
				// With no rings yet, the add-ring dialog is opened through the button. If the user
				// cancels it, CurrentRing stays null and nothing is stored.
				if (currentProject.Rings.Count == 0) {
					// Implicitly create ring!
					buttonAddRing.PerformClick();
					if (CurrentRing == null) return; // Not added!
				}

				// N is known to hold a value here, because CanClickStoreButton checked it above.
				var newMeasurement = new Measurement(num/*!*/: (int)numericUpDownN.Value.Value, rawTimesUs: timesUs);
				// A stored measurement with the same step count is replaced rather than kept
				// twice, and the new one is appended at the end of the list. That puts it at the
				// top of the newest-first grid.
				Measurement oldMeasurement = CurrentRing?.Measurements?.FirstOrDefault(m => m.NumSteps == newMeasurement.NumSteps);

				CurrentRing?.Measurements?.Remove(oldMeasurement);
				CurrentRing?.Measurements?.Add(newMeasurement);
				
				// The highlight and the pending times are cleared before the table rebuild in
				// OnCurrentRingModified, so neither the map nor the Store button refers to the
				// stored data.
				ClearCurrentMeasurementSelection_WithoutUpdatingPlotOrChart();
				this.timesUs.Clear();
				this.listBoxTime.Items.Clear();
				this.buttonStore.Enabled = CanClickStoreButton;
				UpdateTimeListboxDeleteButtons();
				OnCurrentRingModified();

				renderControl.ForceRepaint();

				// Auto increment advances N by one, capped at the box maximum. The resulting
				// ValueChanged recomputes the angle for the next location. Example: after storing
				// N=4, N becomes 5.
				if (checkBoxAutoIncrement.Checked)
					numericUpDownN.Value = Math.Min(numericUpDownN.Maximum, numericUpDownN.Value.Value + 1);

				MarkProjectAsModified();
			}
			catch (Exception ex) { HandleException(ex); }
		}

		/// <summary>
		/// Copies project values into the three numeric boxes with their ValueChanged handlers
		/// detached, so this sync neither writes back to the project nor marks it modified. Boxes
		/// that currently hold no valid value are skipped, which leaves the user's pending text
		/// alone. It then feeds the map, rebuilds the rings grid and refreshes everything that
		/// depends on the selected ring.
		/// </summary>
		private void OnProjectChanged() {
			if (currentProject == null) return;
			
			if (numericUpDownRootCollarDiameter.Value.HasValue) {
				numericUpDownRootCollarDiameter.ValueChanged -= numericUpDownRootCollarDiameter_ValueChanged;
				numericUpDownRootCollarDiameter.Value = (decimal/*!*/)currentProject.RootCollarDiameter.Meters;
				numericUpDownRootCollarDiameter.ValueChanged += numericUpDownRootCollarDiameter_ValueChanged;
			}

			if (numericUpDownVmin.Value.HasValue) {
				numericUpDownVmin.ValueChanged -= numericUpDownVmin_ValueChanged;
				numericUpDownVmin.Value = (decimal/*!*/)currentProject.VMin.MetersPerSecond;
				numericUpDownVmin.ValueChanged += numericUpDownVmin_ValueChanged;
			}

			if (numericUpDownVmax.Value.HasValue) {
				numericUpDownVmax.ValueChanged -= numericUpDownVmax_ValueChanged;
				numericUpDownVmax.Value = (decimal/*!*/)currentProject.VMax.MetersPerSecond;
				numericUpDownVmax.ValueChanged += numericUpDownVmax_ValueChanged;
			}

			renderControl.CurrentProject = currentProject;
			renderControl.CurrentProjectFilePath = currentProjectFilePath;
			renderControl.RootCollarDiameterM = currentProject.RootCollarDiameter.Meters;
			UpdateRingsTable();
			buttonStore.Enabled = CanClickStoreButton;
			// Revalidates the diameter, because the smallest ring radius may have changed.
			numericUpDownRootCollarDiameter.ValidateCurrentText();

			OnSelectedRingChanged();
		}

		/// <summary>
		/// Resets N to the ring's next step count, or 0 with no ring, without running
		/// numericUpDownN_ValueChanged. OnCurrentRingModified then does the full refresh once.
		/// </summary>
		private void OnSelectedRingChanged() {
			var ring = CurrentRing;
			
			numericUpDownN.ValueChanged -= numericUpDownN_ValueChanged;
			numericUpDownN.Value = ring?.NextNumSteps ?? 0;
			numericUpDownN.ValueChanged += numericUpDownN_ValueChanged;

			OnCurrentRingModified();
		}

		/// <summary>
		/// Refreshes every control that depends on the selected ring and the value of N.
		/// </summary>
		private void OnCurrentRingModified() {
			var ring = CurrentRing;
			bool rowSelected = ring != null;
			bool isAuto = checkBoxAutoIncrement.Checked;

			buttonRemoveRing.Enabled = rowSelected;
			buttonEditRing.Enabled = rowSelected;
			// N can be edited by hand only when a ring is selected and auto increment is off.
			numericUpDownN.Enabled = rowSelected && !isAuto;

			if (rowSelected) SetRadius(ring.Radius);
			else textBoxRadius.Clear();

			// Rings with an angle override have no base angle or step to show.
			bool hasAngleOverride = ring?.HasAngleOverride ?? false;
			if (rowSelected && !hasAngleOverride) {
				SetBaseAngle(ring.BaseAngle);
				SetStep(ring.Step);
			} else {
				textBoxBaseAngle.Clear();
				textBoxStep.Clear();
			}

			// An empty N counts as 0 steps.
			int numSteps = (int/*!*/)numericUpDownN.Value.GetValueOrDefault();

			if (rowSelected) {
                // The range check uses the raw, unnormalized angle, while the angle box shows the
                // normalized one. The map receives raw angles so it can place future locations.
                var rawAngle = ring.GetAngle(numSteps, normalize: false);
                if (!ring.IsRawAngleTooLarge(rawAngle)) {
                    var angle = ring.GetAngle(numSteps, normalize: true);
				    SetAngle(angle);
                    renderControl.RawNextAngleDeg = rawAngle.Degrees;
                    renderControl.CurrentAnglePerStepDeg = ring.SingleStepAngle.Degrees;
                    renderControl.RawStopAngleDeg = ring.RawStopAngle.Degrees;
                    drawFutureMeasurementLocationsCheckBox.Enabled = !ring.HasAngleOverride;
                } else {
                    // Must be mutually exclusive with CanClickStoreButton
                    textBoxAngle.Clear();
					// The drawing option is disabled while the angle is out of range. Its
					// EnabledChanged handler then turns off future locations on the map.
					drawFutureMeasurementLocationsCheckBox.Enabled = false;
                }
            } else {
                textBoxAngle.Clear();
            }

			// Also updates the chart through UpdateMeasurementsTable.
			UpdateMeasurementsTable();
			renderControl.CurrentRing = ring;
			// Reapplies the future-location setting, since the ring or its override may have
			// changed.
			drawFutureMeasurementLocationsCheckBox_CheckedChanged(drawFutureMeasurementLocationsCheckBox, EventArgs.Empty);
		}

		/// <summary>
		/// Rings sorted by radius and re-evaluated on every use. Row i of the rings grid is element
		/// i of this order, so the grid and CurrentRing both rely on it.
		/// </summary>
		private IEnumerable<Ring>/*?*/ ProjectRings => 
			currentProject?.Rings?.OrderBy(r => r.Radius.Meters) ?? (IEnumerable<Ring>)Array.Empty<Ring>();

		/// <summary>
		/// Clears and refills the rings grid, then reselects the previously selected ring by
		/// reference and relays out the column. Measurement selection events are suppressed
		/// throughout, and the finally block keeps the counter balanced even on the early return
		/// for a null project.
		/// </summary>
		private void UpdateRingsTable() {
            dataGridViewRings.SuspendLayout();
			SuppressDataGridViewMeasurementsSelectionChangedEvent();
            try {
                var prevRing = CurrentRing;

                dataGridViewRings.Rows.Clear();
                if (currentProject == null) return;

                foreach (var ring in ProjectRings) {
                    dataGridViewRings.Rows.Add(ToRingRadiusString(ring));
                }

                // If prevRing is null or no longer in the project, the setter selects the first
                // row whenever there is one.
                CurrentRing = prevRing;
				FillDataGridViewHorizontally(dataGridViewRings); // No fixed width columns in this DGV
			}
            finally {
                dataGridViewRings.ResumeLayout();
                RestoreDataGridViewMeasurementsSelectionChangedEvent();
			}
        }

        /// <summary>
        /// Radius in metres with two decimals, using the current language's separator. Example: 1.5
        /// m gives "1.50" or "1,50".
        /// </summary>
        internal static string ToRingRadiusString(Ring ring) => ToString(ring.Radius.Meters, 2);

		/// <summary>
		/// Maps the first selected grid row onto ProjectRings by index. No selection, or a row
		/// outside the ring list, gives null.
		/// </summary>
		private Ring/*?*/ CurrentRing {
			get {
				if (dataGridViewRings.SelectedRows.Count == 0) return null;
				int rowIndex = dataGridViewRings.SelectedRows[0].Index;
				if (rowIndex < 0 || rowIndex >= ProjectRings.Count()) return null;
				return ProjectRings.ElementAt(rowIndex);
			}
			set {
				// Finds the ring's position by reference. For a null or unknown value,
				// FirstOrDefault yields null and GetValueOrDefault turns it into 0, so the first
				// row is selected whenever the grid has rows.
				int foundIndex = ProjectRings
					.Select((ring, idx) => (ring, idx))
					.Where(t => t.ring == value)
					.Select(t => (int?)t.idx)
					.FirstOrDefault()
					.GetValueOrDefault();

				if (foundIndex >= 0 && foundIndex < dataGridViewRings.Rows.Count) {
					// Measurement selection events are suppressed while the ring selection
					// changes. The handler call below then refreshes everything once for the new
					// ring.
					SuppressDataGridViewMeasurementsSelectionChangedEvent();
					dataGridViewRings.ClearSelection();
					dataGridViewRings.Rows[foundIndex].Selected = true;
					dataGridViewRings.FirstDisplayedScrollingRowIndex = foundIndex;
					RestoreDataGridViewMeasurementsSelectionChangedEvent();
					dataGridViewRings_SelectionChanged(dataGridViewRings, EventArgs.Empty);
				}
			}
		}

		private void dataGridViewRings_SelectionChanged(object sender, EventArgs e) {
			try {
				OnSelectedRingChanged();
			} catch (Exception ex) { HandleException(ex); }
		}

		/// <summary>
		/// Double-clicking a ring behaves like the Edit button.
		/// </summary>
		private void dataGridViewRings_DoubleClick(object sender, EventArgs e) => buttonEditRing_Click(buttonEditRing, EventArgs.Empty);

		/// <summary>
		/// The dialog gets the project and the current diameter, which is null when the box holds
		/// no valid value, and is placed on this window's screen. On OK the new ring is added, the
		/// grid is rebuilt, and the new ring is selected.
		/// </summary>
		private void buttonAddRing_Click(object sender, EventArgs e) {
			try {
                using (var f = new AddOrModifyRingForm()) {
                    f.Project = currentProject;
                    f.RootCollarDiameterM = numericUpDownRootCollarDiameter.Value;
                    f.Owner = this;
					WindowRect.From(f).ClampToScreenOf(this).ApplyToBeforeFormLoad(f);

                    if (f.ShowDialog(this) != DialogResult.OK) return;

					var ring = f.CreateRing();
					currentProject?.Rings?.Add(ring);
					OnProjectChanged();
					// Selected after OnProjectChanged, because that rebuild restores the old
					// selection.
					CurrentRing = ring;

					MarkProjectAsModified();
				}
			} catch (Exception ex) { HandleException(ex); }
		}

		private void buttonRemoveRing_Click(object sender, EventArgs e) {
			try {
                var ring = CurrentRing;
                if (ring == null) return;

                var result = MessageBox.Show(this, Translations.Get("RingDeletionMessageBox_Message"), Translations.Get("buttonRemoveRing"), MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1);
                if (result != DialogResult.Yes) return;
				
				// After removal, OnProjectChanged rebuilds the grid. The removed ring cannot be
				// found there, so the first remaining row is selected.
				currentProject?.Rings?.Remove(ring);
				OnProjectChanged();
				MarkProjectAsModified();
			} catch (Exception ex) { HandleException(ex); }
		}

		/// <summary>
		/// On OK the dialog updates the ring. OnProjectChanged then rebuilds the grid, which may
		/// reorder rows if the radius changed, and reselects the same ring object.
		/// </summary>
		private void buttonEditRing_Click(object sender, EventArgs e) {
			try {
                var ring = CurrentRing;
				if (ring == null) return;
                using (var f = new AddOrModifyRingForm()) {
                    f.Project                = currentProject;
					f.RingToModify           = ring;
                    f.RootCollarDiameterM    = numericUpDownRootCollarDiameter.Value;
					f.Owner                  = this;
					WindowRect.From(f).ClampToScreenOf(this).ApplyToBeforeFormLoad(f);

                    if (f.ShowDialog(this) != DialogResult.OK) return;

					f.UpdateRing();
					OnProjectChanged();
					MarkProjectAsModified();
				}
			} catch (Exception ex) { HandleException(ex); }
		}

		/// <summary>
		/// The current ring's measurements, newest first. Row i of the measurements grid is element
		/// i of this sequence. LINQ's Reverse is used, so the stored order is not touched.
		/// </summary>
		private IEnumerable<Measurement> CurrentRingMeasurements => 
			(CurrentRing?.Measurements?.Reverse() ?? (IEnumerable<Measurement>)Array.Empty<Measurement>());

        /// <summary>
        /// Rebuilds the rows for the current ring with the raw times as a tooltip on the time cell,
        /// clears the selection, and sizes the columns with # and err kept at fixed width.
        /// Selection events are suppressed during the rebuild, so Rows.Clear and ClearSelection do
        /// not change N or the map highlight. The chart is updated after the finally block.
        /// </summary>
        private void UpdateMeasurementsTable() {
            dataGridViewMeasurements.SuspendLayout();
			SuppressDataGridViewMeasurementsSelectionChangedEvent();
			
            try {
                dataGridViewMeasurements.Rows.Clear();
				
				var ring = CurrentRing;
				foreach (var m in CurrentRingMeasurements) {
					GetMeasurementStrings(currentProject, ring, m, 
						out string distance, out string angle, out string time, out string velocity, out string count, out string error);

					int rowIndex = dataGridViewMeasurements.Rows.Add(distance, angle, time, velocity, count, error);
					string toolTip = GetMeasurementToolTip(m);
					if (!string.IsNullOrWhiteSpace(toolTip)) 
						dataGridViewMeasurements.Rows[rowIndex].Cells[timeColumn.Index].ToolTipText = toolTip;
				}

				dataGridViewMeasurements.ClearSelection();
				FillDataGridViewHorizontally(dataGridViewMeasurements, fixedWidthColumns: new[]{ numColumn, errorColumn });
			}
            finally {
				RestoreDataGridViewMeasurementsSelectionChangedEvent();
                dataGridViewMeasurements.ResumeLayout();
			}

			UpdateChart();
		}

		/// <summary>
		/// Formats the six cells of one measurement row; it is internal static so other classes can
		/// reuse it. The angle is the override when one is set, otherwise the ring's angle for the
		/// step count. The error is a fraction shown as a percentage with one decimal, so 0.0234
		/// becomes "2.3%".
		/// </summary>
		internal static void GetMeasurementStrings(
			Project/*!*/ project, Ring/*!*/ ring, Measurement/*!*/ measurement, 
			out string distance, out string angle, out string time, out string velocity, out string count, out string error
		) {
			var distanceLen = project.GetDistance(ring.Radius);
			distance = ToString(distanceLen.Meters, 2);

            var measAngle = measurement.AngleOverride ?? ring.GetAngle(measurement.NumSteps);
            angle = ToString(measAngle.Degrees, 0);

			var duration = project.GetTime(ring.Radius, measurement.RawTimesUs);
			time = ToString(duration.Microseconds, 0);
			
			var vel = project.GetVelocity(ring.Radius, measurement.RawTimesUs);
			velocity = ToString(vel.MetersPerSecond, 0);
			
			count = ToString(measurement.RawTimesUs.Count, 0);
			
			double err = project.GetError(ring.Radius, measurement.RawTimesUs);
			error = ToString(100 * err, 1) + "%";
		}

		/// <summary>
		/// Uses the same row-to-element mapping as CurrentRing, over the newest-first sequence.
		/// </summary>
		private Measurement CurrentMeasurement {
			get {
				if (dataGridViewMeasurements.SelectedRows.Count == 0) return null;
				int rowIndex = dataGridViewMeasurements.SelectedRows[0].Index;
				if (rowIndex < 0 || rowIndex >= CurrentRingMeasurements.Count()) return null;
				return CurrentRingMeasurements.ElementAt(rowIndex);
			}
			// Clears the selection first. As in CurrentRing, a null or unknown value selects row 0
			// whenever rows exist.
			set {
				dataGridViewMeasurements.ClearSelection();
				int foundIndex = CurrentRingMeasurements
					.Select((m, idx) => (m, idx))
					.Where(t => t.m == value)
					.Select(t => (int?)t.idx)
					.FirstOrDefault()
					.GetValueOrDefault();

				if (foundIndex >= 0 && foundIndex < dataGridViewMeasurements.Rows.Count) {
					dataGridViewMeasurements.Rows[foundIndex].Selected = true;
					dataGridViewMeasurements.FirstDisplayedScrollingRowIndex = foundIndex;
				}
			}
		}

		/// <summary>
		/// Clears the highlight without repainting the map or redrawing the chart; the caller does
		/// that later.
		/// </summary>
		private void ClearCurrentMeasurementSelection_WithoutUpdatingPlotOrChart() {
			dataGridViewMeasurements.ClearSelection();
			renderControl.HighlightedMeasurement = null;
		}

		/// <summary>Fills the columns to the full size of the grid, with relative column widths.</summary>
		private void FillDataGridViewHorizontally(DataGridView/*!*/ dgv, params DataGridViewColumn[] fixedWidthColumns) {
			// The vertical scroll bar's width is subtracted only while it is visible.
			int scrollBarWidth = dgv.Controls.OfType<VScrollBar>().FirstOrDefault()?.Visible == true ? SystemInformation.VerticalScrollBarWidth : 0;
			int availableWidth = dgv.ClientSize.Width - 3 - scrollBarWidth;

			var columns = dgv.Columns.OfType<DataGridViewColumn>().ToArray();
			
			var columnWidths = new int[columns.Length];
			float dpi = GetCurrentDpi_CallFromUI();

            if (fixedWidthColumns != null && fixedWidthColumns.Any()) {
                foreach (var column in fixedWidthColumns) {
                    // The first call stores the design-time width in Tag. Later calls scale from
                    // that stored width instead of from a width that was already scaled.
                    column.Tag ??= column.Width;
                    int idx = Array.IndexOf(columns, column);
                    int designTimeWidth = (int/*!*/)column.Tag;
                    // Scaled for the current DPI and rounded up. Example: 35 px at 144 dpi gives
                    // 35 × 1.5 = 52.5, which becomes 53.
                    columnWidths[idx] = (int)Math.Ceiling(designTimeWidth * GetDpiScaleFactor(dpi));
                }     
			}
			
			int remainingColumnCount = columnWidths.Count(width => width == 0);
			int remainderIdx = 0;
			// Width left for the stretching columns after the fixed ones.
			int fixedWidth = availableWidth - columnWidths.Sum();
			int sumOfRemainderWidths = 0;

			for (int i = 0; i < columnWidths.Length; i++) {
				var column = columns[i];
				int remainingColumnWidth;
				
                if (columnWidths[i] != 0) remainingColumnWidth = columnWidths[i]; // Fixed width column, no stretching
                else {
                    // Cumulative rounding: the k-th stretching column gets round(W·k/n) minus what
                    // earlier columns got, so the parts always add up to W. Example: W=100, n=3
                    // gives 33, 67−33=34 and 100−67=33.
                    remainingColumnWidth = (int)Math.Round((double)(fixedWidth * (remainderIdx + 1)) / remainingColumnCount) - sumOfRemainderWidths;
                    remainderIdx++;
					sumOfRemainderWidths += remainingColumnWidth;
                }
				
				column.Width = remainingColumnWidth;
			}
		}


		/// <summary>
		/// Opens the edit dialog for the selected row. On OK the dialog's output replaces the
		/// measurement at the same list index, the ring view is refreshed, and the edited row is
		/// selected again.
		/// </summary>
		private void dataGridViewMeasurements_DoubleClick(object sender, EventArgs e) {
			try {
				if (currentProject == null || CurrentRing == null) return;
				Measurement measurement = CurrentMeasurement;
				if (measurement == null) return;

				using (var f = new EditMeasurementForm()) {
					f.Project = currentProject;
					f.Ring = CurrentRing;
					f.InputMeasurement = measurement;
					f.Owner = this;

					if (f.ShowDialog(this) != DialogResult.OK) return;

					int measIndex = CurrentRing.Measurements.IndexOf(measurement);
					CurrentRing.Measurements[measIndex] = f.OutputMeasurement;
					// This also resets N to the ring's next step count and rebuilds the table,
					// which clears the selection; the next line restores it.
					OnSelectedRingChanged();
					CurrentMeasurement = f.OutputMeasurement;
					MarkProjectAsModified();
				}
			} catch (Exception ex) { HandleException(ex); }
		}

		/// <summary>
		/// Ignored while suppressed, and when the highlighted measurement is unchanged. With auto
		/// increment off and no angle override, N is copied from the row. Setting N rebuilds the
		/// table through OnCurrentRingModified, which clears the selection, so the row is selected
		/// again with events suppressed.
		/// </summary>
		private void dataGridViewMeasurements_SelectionChanged(object sender, EventArgs e) {
			try {
				if (IsDataGridViewMeasurementsSelectionChangedEventSuppressed) return;

				var measurement = CurrentMeasurement;
				if (renderControl.HighlightedMeasurement == measurement) return; // Did not change

				if (!checkBoxAutoIncrement.Checked && measurement != null)
					if (!measurement.AngleOverride.HasValue) { // Copy number of steps
						SuppressDataGridViewMeasurementsSelectionChangedEvent();
						numericUpDownN.Value = measurement.NumSteps;
						CurrentMeasurement = measurement;
						RestoreDataGridViewMeasurementsSelectionChangedEvent();
					}

				renderControl.HighlightedMeasurement = measurement;
				renderControl.ForceRepaint();
				UpdateChart();
			} catch (Exception ex) { HandleException(ex); }
		}

		/// <summary>
		/// CompareExchange with 0 and 0 is an atomic read that never changes the counter.
		/// </summary>
		private bool IsDataGridViewMeasurementsSelectionChangedEventSuppressed => Interlocked.CompareExchange(ref dgvMeasurementsSelectionChangedSuppressCount, 0, 0) > 0;

		private void SuppressDataGridViewMeasurementsSelectionChangedEvent() => Interlocked.Increment(ref dgvMeasurementsSelectionChangedSuppressCount);
		
		private void RestoreDataGridViewMeasurementsSelectionChangedEvent() {
			// Decrements the counter. If the result is negative, it is reset to 0, retrying while
			// another thread changes it in between, so an unpaired Restore cannot leave the
			// counter below zero.
			for (int prevCount = Interlocked.Decrement(ref dgvMeasurementsSelectionChangedSuppressCount); prevCount < 0; prevCount = Interlocked.CompareExchange(ref dgvMeasurementsSelectionChangedSuppressCount, value: 0, comparand: prevCount)) {}
		}

		/// <summary>
		/// Returns null when there are no times. Otherwise it returns a clock line followed by one
		/// line per time, right-aligned to the widest. Example: 950 and 1200 become " 950 μs" and
		/// "1200 μs".
		/// </summary>
		private static string GetMeasurementToolTip(Measurement/*?*/ measurement) {
			if ((measurement?.RawTimesUs?.Count ?? 0) == 0) return null;
			var strs = measurement.RawTimesUs.Select(i => i.ToString(CultureInfo.InvariantCulture) + " μs").ToArray();
			int maxLen = strs.Max(str => str.Length);
			var padded = strs.Select(str => str.PadLeft(maxLen)).ToArray();
			return string.Join(Environment.NewLine, new[]{ "🕑" }.Concat(padded));
		}

		/// <summary>
		/// Yes runs Save, which may open the Save As dialog. No continues without saving. Cancel
		/// sets cancel so the caller stops. If the user closes the Save As dialog without saving,
		/// cancel stays false.
		/// </summary>
		private void OfferProjectSaveIfModified(out bool cancel) {
			cancel = false;
			if (!isProjectModified) return;
			string title = Translations.Get("CloseModifiedProject_Title");
			string message = string.Format(Translations.Get("CloseModifiedProject_Question"), CurrentProjectFileName);
			DialogResult answer = MessageBox.Show(this, message, title, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
			if (answer == DialogResult.Cancel) {
				cancel = true;
				return;
			}
			if (answer == DialogResult.No) return;
			saveToolStripMenuItem.PerformClick();
		}

		//Save file fuction - directory where should save to.
		private void saveMeasurements_showDialog() {
			// Starts in the current file's folder with its name, or offers the unnamed project
			// name for a new project.
			using (var dialog = new SaveFileDialog()) {
				dialog.Title  = Translations.Get("saveFileDialogTitle");
				dialog.Filter = Translations.Get("fileDialogFilter") + " (*.rdm)|*.rdm";

				if (string.IsNullOrEmpty(currentProjectFilePath)) { 
					dialog.FileName = Translations.Get("unnamedProjectName");
				} else {
					dialog.InitialDirectory = Path.GetDirectoryName(currentProjectFilePath);
					dialog.FileName = Path.GetFileName(currentProjectFilePath);
				}

				if (dialog.ShowDialog() == DialogResult.OK)
					saveMeasurements(dialog.FileName);
			}
		}

		/// <summary>
		/// A failure without an IO cause is rethrown, wrapped, to the caller's HandleException. An
		/// IO failure shows its message and logs a warning, and the project stays marked modified
		/// with its path unchanged.
		/// </summary>
		private void saveMeasurements(string filePath) {
			Exception exception = null;
			bool isIoRelatedError = false;

			bool saved = currentProject?.TrySaveTo(filePath, out exception, out isIoRelatedError) ?? false;
			if (!saved && exception != null) {
				if (!isIoRelatedError) throw new IOException("Failed to save project file!", exception);
				string title = Translations.Get("error");
				string capitalizedTitle = CurrentLanguage.TextInfo.ToTitleCase(title);
				
				this.TryBeginInvokeIfRequired(() => MessageBox.Show(this, exception?.Message, capitalizedTitle, MessageBoxButtons.OK, MessageBoxIcon.Hand));
				FLog.Warn("Project save failed with OS error!", exception);
				return;
			}
			
			// On success the stored path becomes absolute, the "*" leaves the title, and the file
			// moves into the saved recent-projects list.
			isProjectModified = false;
			currentProjectFilePath = Path.GetFullPath(filePath);
			SetFormTitle();
			RecentProjects.Update(ref recentProjectFilePaths, currentProjectFilePath);
			RecentProjects.Save(recentProjectFilePaths);
		}

		/// <summary>
		/// Failures are split the same way as in saveMeasurements, and on any failure the current
		/// project is left as it is.
		/// </summary>
		private void openMeasurements(string filename) {
			bool loaded = Project.TryLoadFrom(filename, out Project/*!*/ project, out Exception exception, out bool isIoRelatedError);
			if (!loaded) {
				if (!isIoRelatedError) throw new IOException("Failed to load project file!", exception);
				string title = Translations.Get("error");
				string capitalizedTitle = CurrentLanguage.TextInfo.ToTitleCase(title);

				this.TryBeginInvokeIfRequired(() => MessageBox.Show(this, exception?.Message, capitalizedTitle, MessageBoxButtons.OK, MessageBoxIcon.Hand));
				FLog.Warn("Project load failed with OS error!", exception);
				return;
			}

			// Defaults are written into the boxes while the old project is still current.
			// isProjectModified is reset further down, and OnProjectChanged then loads the new
			// project's own values into the boxes.
			numericUpDownRootCollarDiameter.Value = (decimal/*!*/)Project.DefaultRootCollarDiameter.Meters;
			numericUpDownVmin.Value = (decimal/*!*/)Project.DefaultVMin.MetersPerSecond;
			numericUpDownVmax.Value = (decimal/*!*/)Project.DefaultVMax.MetersPerSecond;

			timesUs.Clear();
			richTextBoxLogs.Clear();
			listBoxTime.Items.Clear();
			checkBoxAutoIncrement.Checked = true;
			drawFutureMeasurementLocationsCheckBox.Checked = false;
			SetBatteryStatusVisibilityAfterNowOrOpenProject();

			// The outgoing project's embedded log files are disposed before it is replaced.
			currentProject?.ClearAndDisposeEmbeddedLogFiles();
			currentProject = project;
			isProjectModified = false;
			currentProjectFilePath = Path.GetFullPath(filename);
			SetFormTitle();
			OnProjectChanged();
			RecentProjects.Update(ref recentProjectFilePaths, currentProjectFilePath);
			RecentProjects.Save(recentProjectFilePaths);
			// A second repaint is queued to the UI thread about 100 ms after the load.
			Task.Delay(100).ContinueWith(_ => this.TryBeginInvoke(() => { try {
				renderControl.ForceRepaint();
			} catch (Exception ex) { HandleException(ex); }}));
		}

		private void openMeasurementsDialog() {
			string projectFilePath = null;
			try {
				using (var dialog = new OpenFileDialog()) {
					dialog.Title  = Translations.Get("openFileDialogTitle");
					dialog.Filter = Translations.Get("fileDialogFilter") + " (*.rdm)|*.rdm";

					if (!string.IsNullOrEmpty(currentProjectFilePath))
						dialog.InitialDirectory = Path.GetDirectoryName(currentProjectFilePath);

					if (dialog.ShowDialog() == DialogResult.OK) {
						projectFilePath = dialog.FileName;
						openMeasurements(projectFilePath);
					}
				}
			}
			catch (Exception ex) {
				// The path that failed is attached to the exception, and the file itself is added
				// to the error report.
				if (!string.IsNullOrEmpty(projectFilePath)) ex.Data.SafeAdd("ProjectPathThatFailedToOpen", projectFilePath);
				HandleException(ex, onReportCreated: report => report.TryAddFileToZipRoot(projectFilePath));
			}
		}

		/// <summary>
		/// Performs the same reset as opening a file, except that future locations are drawn for a
		/// new project but switched off after opening one.
		/// </summary>
		private void newProjectToolStripMenuItem_Click(object sender, EventArgs e) {
			try {
				OfferProjectSaveIfModified(out bool cancel);
				if (cancel) return;

				currentProject?.ClearAndDisposeEmbeddedLogFiles();
				currentProject = Project.CreateNew();
				currentProjectFilePath = null;
				timesUs.Clear();
				richTextBoxLogs.Clear();
				listBoxTime.Items.Clear();

				buttonStore.Enabled = CanClickStoreButton;
				checkBoxAutoIncrement.Checked = true;
				drawFutureMeasurementLocationsCheckBox.Checked = true;
				UpdateTimeListboxDeleteButtons();
				SetBatteryStatusVisibilityAfterNowOrOpenProject();

				numericUpDownRootCollarDiameter.Value  = (decimal/*!*/)Project.DefaultRootCollarDiameter.Meters;
				textBoxRadius.Clear();
				textBoxBaseAngle.Clear();
				textBoxStep.Clear();
				numericUpDownN.Value                   = 0;
				numericUpDownVmin.Value                = (decimal/*!*/)Project.DefaultVMin.MetersPerSecond;
				numericUpDownVmax.Value                = (decimal/*!*/)Project.DefaultVMax.MetersPerSecond;

				isProjectModified = false;
				SetFormTitle();
				OnProjectChanged();
				renderControl.ForceRepaint();
			} catch (Exception ex) { HandleException(ex); }
		}

		private void openToolStripMenuItem_Click(object sender, EventArgs e) {
			try {
				OfferProjectSaveIfModified(out bool cancel);
				if (cancel) return;
				openMeasurementsDialog();
			} catch (Exception ex) { HandleException(ex); }
		}

		private void saveToolStripMenuItem_Click(object sender, EventArgs e) {
			try {
				if (string.IsNullOrEmpty(currentProjectFilePath)) saveMeasurements_showDialog();
				else saveMeasurements(currentProjectFilePath);
			} catch (Exception ex) { HandleException(ex); }
		}

		private void saveAsToolStripMenuItem_Click(object sender, EventArgs e) {
			try {
				saveMeasurements_showDialog();
			} catch (Exception ex) { HandleException(ex); }
		}

		/// <summary>
		/// The battery display is hidden only while connectionControl.CanOpen is true; otherwise
		/// the last reading stays visible.
		/// </summary>
		private void SetBatteryStatusVisibilityAfterNowOrOpenProject() {
			if (connectionControl.CanOpen)
				batteryControl.Visible = false;
		}

		/// <summary>
		/// Rounds, then prints exactly the given number of decimals with the current language's
		/// separator. Example: (3.14159, 2) gives "3.14". Math.Round rounds halves to even, so 2.5
		/// with 0 decimals prints "2".
		/// </summary>
		internal static string/*!*/ ToString(double value, int decimals) => Math.Round(value, decimals).ToString("0." + new string('0', decimals), CurrentLanguage);

		/// <summary>
		/// The read-only boxes show the value after a leading space.
		/// </summary>
		private static void SetTextBox(TextBox/*!*/ textBox, double value, int decimals)  => textBox.Text = " " + ToString(value, decimals);
		private void SetRadius(Length radius)   => SetTextBox(textBoxRadius, radius.Meters, 2);
		private void SetBaseAngle(Angle angle)  => SetTextBox(textBoxBaseAngle, angle.Degrees, 0);
		/// <summary>
		/// Step length is shown in centimetres, while the radius is shown in metres.
		/// </summary>
		private void SetStep(Length step)       => SetTextBox(textBoxStep, step.Centimeters, 0);
		private void SetAngle(Angle angle)      => SetTextBox(textBoxAngle, angle.Degrees, 0);

		/// <summary>
		/// Rechecks Store and, when a ring is selected, recomputes the angle, the map and the table
		/// for the new N.
		/// </summary>
		private void numericUpDownN_ValueChanged(ZennorioNumericUpDown sender, ZennorioNumericUpDown.ValueSnapshot oldValue, ZennorioNumericUpDown.ValueSnapshot newValue) {
			try {
				buttonStore.Enabled = CanClickStoreButton;
				var ring = CurrentRing;
				if (ring == null) return;
				OnCurrentRingModified();
			} catch (Exception ex) { HandleException(ex); }
		}

		/// <summary>
		/// A valid value is written to the project and the map, and the project is marked modified.
		/// An empty or invalid value only repaints, and CanRender then keeps the map from drawing.
		/// </summary>
		private void numericUpDownVmin_ValueChanged(ZennorioNumericUpDown sender, ZennorioNumericUpDown.ValueSnapshot oldValue, ZennorioNumericUpDown.ValueSnapshot newValue) { 
			try {
				if (numericUpDownVmin.Value.HasValue) {
					currentProject.VMin = Speed.FromMetersPerSecond(/*!*/(double)numericUpDownVmin.Value.Value);
					renderControl.VMin  = /*!*/(double)numericUpDownVmin.Value.Value;
					OnProjectChanged();
					MarkProjectAsModified();
				} else renderControl.ForceRepaint();
			} catch (Exception ex) { HandleException(ex); }
		}

		/// <summary>
		/// Mirrors the v_min handler for the upper speed bound.
		/// </summary>
		private void numericUpDownVmax_ValueChanged(ZennorioNumericUpDown sender, ZennorioNumericUpDown.ValueSnapshot oldValue, ZennorioNumericUpDown.ValueSnapshot newValue) {
			try {
				if (numericUpDownVmax.Value.HasValue) {
					currentProject.VMax = Speed.FromMetersPerSecond(/*!*/(double)numericUpDownVmax.Value.Value);
					renderControl.VMax  = /*!*/(double)numericUpDownVmax.Value.Value;
					OnProjectChanged();
					MarkProjectAsModified();
				} else renderControl.ForceRepaint();
			} catch (Exception ex) { HandleException(ex); }
		}

		/// <summary>
		/// Checks vmin &lt; vmax, using the candidate value for the box being validated and the
		/// parsed value of the other box. While either box fails its own checks or does not parse,
		/// it returns true so that no cross error is shown. It then revalidates the other box;
		/// depth ≤ 2 lets that revalidation go two levels deep and stops there. Example: vmin 1000
		/// and vmax 900 fails, and raising vmax to 2000 passes and clears vmin's error too.
		/// </summary>
		private bool IsValidVMinMax(decimal minOrMax, bool isVmin) {
			int depth = Interlocked.Increment(ref vMinMaxValidationDepth);
			try {
				var vminSnap = numericUpDownVmin.GetSnapshot(shouldValidateCurrTextIfFailing: false);
				var vmaxSnap = numericUpDownVmax.GetSnapshot(shouldValidateCurrTextIfFailing: false);

				bool vminOk = vminSnap.ValidationSuccess.HasFlag(ZennorioNumericUpDown.ValidationSuccess.Ok);
				bool vmaxOk = vmaxSnap.ValidationSuccess.HasFlag(ZennorioNumericUpDown.ValidationSuccess.Ok);

				decimal? vmin = isVmin ? minOrMax : vminSnap.ParsedNumber;
				decimal? vmax = !isVmin ? minOrMax : vmaxSnap.ParsedNumber;

				var vminParsed = vmin.HasValue && vminSnap.ValidationSuccess.HasFlag(ZennorioNumericUpDown.ValidationSuccess.ParseOk);
				var vmaxParsed = vmax.HasValue && vmaxSnap.ValidationSuccess.HasFlag(ZennorioNumericUpDown.ValidationSuccess.ParseOk);

				var validationTimingSwap = isVmin ? numericUpDownVmax : numericUpDownVmin;
				
				if (!vminOk || !vmaxOk) return true; // Not all values are OK, don't validate
				if (!vminParsed || !vmaxParsed) return true; // Not all values are parsed OK, so the below comparison would not make sense.
				if (depth <= 2) validationTimingSwap.ValidateCurrentText();
				return vmin < vmax;
			}
			catch (Exception ex) { HandleException(ex); return false; }
			finally {
				Interlocked.Decrement(ref vMinMaxValidationDepth);
			}
		}

		/// <summary>
		/// With no rings, any diameter is valid. Otherwise the diameter is checked against the
		/// smallest ring radius by the ring dialog's rule.
		/// </summary>
		private bool IsValidRootCollarDiameter(decimal/*!*/ diameterM) {
			try {
				if (currentProject?.Rings?.Any() != true) return true;
				double minRadius = currentProject.Rings.Min(ring => ring.Radius.Meters);

				return AddOrModifyRingForm.IsValidRadiusForRootCollarDiameter(minRadius, (double)diameterM);
			} catch (Exception ex) { HandleException(ex); return false; }
		}

		/// <summary>
		/// As with the speeds, a valid value goes into the project, and an empty or invalid one
		/// only repaints.
		/// </summary>
		private void numericUpDownRootCollarDiameter_ValueChanged(ZennorioNumericUpDown sender, ZennorioNumericUpDown.ValueSnapshot oldValue, ZennorioNumericUpDown.ValueSnapshot newValue) {
			try {
				if (numericUpDownRootCollarDiameter.Value.HasValue) {
					currentProject.RootCollarDiameter = Length.FromMeters(/*!*/(double)numericUpDownRootCollarDiameter.Value.Value);
					OnProjectChanged();
					MarkProjectAsModified();
				} else renderControl.ForceRepaint();
			} catch (Exception ex) { HandleException(ex); }
		}

		/// <summary>
		/// Any exception during disposal is reported instead of being thrown.
		/// </summary>
		protected override void Dispose(bool disposing) {
			try {
				if (disposing && (components != null)) {
					components.Dispose();
				}
				base.Dispose(disposing);
			}
			catch (Exception ex) { HandleException(ex); }
		}

		/// <summary>
		/// Builds all controls and wires the event handlers that serve as entry points for most
		/// user actions.
		/// </summary>
		private void InitializeComponent()
		{
            ComponentResourceManager resources = new ComponentResourceManager(typeof(MainForm));
            DataGridViewCellStyle dataGridViewCellStyle = new DataGridViewCellStyle();
            DataGridViewCellStyle dataGridViewCellStyle2 = new DataGridViewCellStyle();
            DataGridViewCellStyle dataGridViewCellStyle3 = new DataGridViewCellStyle();
            DataGridViewCellStyle dataGridViewCellStyle4 = new DataGridViewCellStyle();
            DataGridViewCellStyle dataGridViewCellStyle5 = new DataGridViewCellStyle();
            DataGridViewCellStyle dataGridViewCellStyle6 = new DataGridViewCellStyle();
            DataGridViewCellStyle dataGridViewCellStyle7 = new DataGridViewCellStyle();
            richTextBoxLogs = new RichTextBox();
            listBoxTime = new ListBox();
            labelRadius = new Label();
            labelAngle = new Label();
            buttonStore = new Button();
            menuStrip1 = new MenuStrip();
            fileToolStripMenuItem = new ToolStripMenuItem();
            newProjectToolStripMenuItem = new ToolStripMenuItem();
            openToolStripMenuItem = new ToolStripMenuItem();
            saveToolStripMenuItem = new ToolStripMenuItem();
            saveAsToolStripMenuItem = new ToolStripMenuItem();
            aboveExcelExportToolStripSeparator = new ToolStripSeparator();
            excelExportToolStripMenuItem = new ToolStripMenuItem();
            aboveExitToolStripSeparator = new ToolStripSeparator();
            exitToolStripMenuItem = new ToolStripMenuItem();
            helpToolStripMenuItem = new ToolStripMenuItem();
            showManualToolStripMenuItem = new ToolStripMenuItem();
            sendLogsToolStripMenuItem = new ToolStripMenuItem();
            labelBaseAngle = new Label();
            labelN = new Label();
            labelStep = new Label();
            labelVmin = new Label();
            labelVmax = new Label();
            labelLogs = new Label();
            buttonDeleteSelectedTime = new Button();
            buttonDeleteSelectedRow = new Button();
            separatorPanel = new Panel();
            dataGridViewMeasurements = new DataGridView();
            distanceColumn = new DataGridViewTextBoxColumn();
            angleColumn = new DataGridViewTextBoxColumn();
            timeColumn = new DataGridViewTextBoxColumn();
            velocityColumn = new DataGridViewTextBoxColumn();
            numColumn = new DataGridViewTextBoxColumn();
            errorColumn = new DataGridViewTextBoxColumn();
            buttonDeleteLastRow = new Button();
            languagesComboBox = new ComboBox();
            checkBoxAutoIncrement = new CheckBox();
            labelRootCollarDiameter = new Label();
            textBoxAngle = new TextBox();
            buttonDeleteAllTimes = new Button();
            drawFutureMeasurementLocationsCheckBox = new CheckBox();
            groupBoxTree = new GroupBox();
            numericUpDownRootCollarDiameter = new ZennorioNumericUpDown();
            groupBoxRings = new GroupBox();
            buttonEditRing = new Button();
            dataGridViewRings = new DataGridView();
            ringRadiusColumn = new DataGridViewTextBoxColumn();
            buttonRemoveRing = new Button();
            buttonAddRing = new Button();
            groupBoxLocation = new GroupBox();
            numericUpDownN = new ZennorioNumericUpDown();
            groupBoxCurrentRing = new GroupBox();
            textBoxStep = new TextBox();
            textBoxRadius = new TextBox();
            textBoxBaseAngle = new TextBox();
            groupBoxTime = new GroupBox();
            numericUpDownVmin = new ZennorioNumericUpDown();
            numericUpDownVmax = new ZennorioNumericUpDown();
            tabControl = new TabControl();
            tabPageRootMap = new TabPage();
            renderControl = new RenderControl();
            tabPageVelocityChart = new TabPage();
            batteryControl = new BatteryControl();
            connectionControl = new CurrentConnectionControl();
            menuStrip1.SuspendLayout();
            ((ISupportInitialize)dataGridViewMeasurements).BeginInit();
            groupBoxTree.SuspendLayout();
            groupBoxRings.SuspendLayout();
            ((ISupportInitialize)dataGridViewRings).BeginInit();
            groupBoxLocation.SuspendLayout();
            groupBoxCurrentRing.SuspendLayout();
            groupBoxTime.SuspendLayout();
            tabControl.SuspendLayout();
            tabPageRootMap.SuspendLayout();
            SuspendLayout();
            // 
            // richTextBoxLogs
            // 
            richTextBoxLogs.Font = new Font("Consolas", 8.25F, FontStyle.Regular, GraphicsUnit.Point, 0);
            richTextBoxLogs.Location = new Point(7, 101);
            richTextBoxLogs.Margin = new Padding(2, 3, 3, 3);
            richTextBoxLogs.Name = "richTextBoxLogs";
            richTextBoxLogs.Size = new Size(262, 174);
            richTextBoxLogs.TabIndex = 2;
            richTextBoxLogs.Text = "";
            // 
            // listBoxTime
            // 
            listBoxTime.Font = new Font("Microsoft Sans Serif", 9.75F, FontStyle.Regular, GraphicsUnit.Point, 0);
            listBoxTime.FormattingEnabled = true;
            listBoxTime.ItemHeight = 16;
            listBoxTime.Location = new Point(7, 19);
            listBoxTime.Name = "listBoxTime";
            listBoxTime.Size = new Size(106, 100);
            listBoxTime.TabIndex = 5;
            listBoxTime.SelectedIndexChanged += listBoxTime_SelectedIndexChanged;
            // 
            // labelRadius
            // 
            labelRadius.Location = new Point(6, 21);
            labelRadius.Margin = new Padding(3, 3, 0, 0);
            labelRadius.Name = "labelRadius";
            labelRadius.Size = new Size(64, 29);
            labelRadius.TabIndex = 8;
            labelRadius.Text = "r [m]";
            labelRadius.TextAlign = ContentAlignment.BottomCenter;
            // 
            // labelAngle
            // 
            labelAngle.Location = new Point(7, 103);
            labelAngle.Margin = new Padding(0, 6, 0, 0);
            labelAngle.Name = "labelAngle";
            labelAngle.Size = new Size(106, 13);
            labelAngle.TabIndex = 9;
            labelAngle.Text = "angle [deg]";
            labelAngle.TextAlign = ContentAlignment.MiddleCenter;
            // 
            // buttonStore
            // 
            buttonStore.Enabled = false;
            buttonStore.Location = new Point(400, 238);
            buttonStore.Name = "buttonStore";
            buttonStore.Size = new Size(122, 37);
            buttonStore.TabIndex = 10;
            buttonStore.Text = "Store";
            buttonStore.UseVisualStyleBackColor = true;
            buttonStore.Click += buttonStore_Click;
            // 
            // menuStrip1
            // 
            menuStrip1.Items.AddRange(new ToolStripItem[] { fileToolStripMenuItem, helpToolStripMenuItem });
            menuStrip1.Location = new Point(0, 0);
            menuStrip1.Name = "menuStrip1";
            menuStrip1.Size = new Size(972, 24);
            menuStrip1.TabIndex = 23;
            menuStrip1.Text = "menuStrip1";
            // 
            // fileToolStripMenuItem
            // 
            fileToolStripMenuItem.DropDownItems.AddRange(new ToolStripItem[] { newProjectToolStripMenuItem, openToolStripMenuItem, saveToolStripMenuItem, saveAsToolStripMenuItem, aboveExcelExportToolStripSeparator, excelExportToolStripMenuItem, aboveExitToolStripSeparator, exitToolStripMenuItem });
            fileToolStripMenuItem.Name = "fileToolStripMenuItem";
            fileToolStripMenuItem.Size = new Size(37, 20);
            fileToolStripMenuItem.Text = "File";
            fileToolStripMenuItem.DropDownOpening += fileToolStripMenuItem_DropDownOpening;
            // 
            // newProjectToolStripMenuItem
            // 
            newProjectToolStripMenuItem.Image = (Image)resources.GetObject("newProjectToolStripMenuItem.Image");
            newProjectToolStripMenuItem.Name = "newProjectToolStripMenuItem";
            newProjectToolStripMenuItem.ShortcutKeyDisplayString = "Ctrl + N";
            newProjectToolStripMenuItem.ShortcutKeys = Keys.Control | Keys.N;
            newProjectToolStripMenuItem.Size = new Size(180, 22);
            newProjectToolStripMenuItem.Text = "New";
            newProjectToolStripMenuItem.Click += newProjectToolStripMenuItem_Click;
            // 
            // openToolStripMenuItem
            // 
            openToolStripMenuItem.Image = (Image)resources.GetObject("openToolStripMenuItem.Image");
            openToolStripMenuItem.Name = "openToolStripMenuItem";
            openToolStripMenuItem.ShortcutKeyDisplayString = "Ctrl + O";
            openToolStripMenuItem.ShortcutKeys = Keys.Control | Keys.O;
            openToolStripMenuItem.Size = new Size(180, 22);
            openToolStripMenuItem.Text = "Open";
            openToolStripMenuItem.Click += openToolStripMenuItem_Click;
            // 
            // saveToolStripMenuItem
            // 
            saveToolStripMenuItem.Image = (Image)resources.GetObject("saveToolStripMenuItem.Image");
            saveToolStripMenuItem.Name = "saveToolStripMenuItem";
            saveToolStripMenuItem.ShortcutKeyDisplayString = "Ctrl + S";
            saveToolStripMenuItem.ShortcutKeys = Keys.Control | Keys.S;
            saveToolStripMenuItem.Size = new Size(180, 22);
            saveToolStripMenuItem.Text = "Save";
            saveToolStripMenuItem.Click += saveToolStripMenuItem_Click;
            // 
            // saveAsToolStripMenuItem
            // 
            saveAsToolStripMenuItem.Image = (Image)resources.GetObject("saveAsToolStripMenuItem.Image");
            saveAsToolStripMenuItem.Name = "saveAsToolStripMenuItem";
            saveAsToolStripMenuItem.Size = new Size(180, 22);
            saveAsToolStripMenuItem.Text = "Save As";
            saveAsToolStripMenuItem.Click += saveAsToolStripMenuItem_Click;
            // 
            // aboveExcelExportToolStripSeparator
            // 
            aboveExcelExportToolStripSeparator.Name = "aboveExcelExportToolStripSeparator";
            aboveExcelExportToolStripSeparator.Size = new Size(177, 6);
            // 
            // excelExportToolStripMenuItem
            // 
            excelExportToolStripMenuItem.Image = (Image)resources.GetObject("excelExportToolStripMenuItem.Image");
            excelExportToolStripMenuItem.Name = "excelExportToolStripMenuItem";
            excelExportToolStripMenuItem.Size = new Size(180, 22);
            excelExportToolStripMenuItem.Text = "Export to Excel";
            excelExportToolStripMenuItem.Click += excelExportToolStripMenuItem_Click;
            // 
            // aboveExitToolStripSeparator
            // 
            aboveExitToolStripSeparator.Name = "aboveExitToolStripSeparator";
            aboveExitToolStripSeparator.Size = new Size(177, 6);
            // 
            // exitToolStripMenuItem
            // 
            exitToolStripMenuItem.Name = "exitToolStripMenuItem";
            exitToolStripMenuItem.ShortcutKeyDisplayString = "Alt + F4";
            exitToolStripMenuItem.Size = new Size(180, 22);
            exitToolStripMenuItem.Text = "Exit";
            exitToolStripMenuItem.Click += exitToolStripMenuItem_Click;
            // 
            // helpToolStripMenuItem
            // 
            helpToolStripMenuItem.DropDownItems.AddRange(new ToolStripItem[] { showManualToolStripMenuItem, sendLogsToolStripMenuItem });
            helpToolStripMenuItem.Name = "helpToolStripMenuItem";
            helpToolStripMenuItem.Size = new Size(44, 20);
            helpToolStripMenuItem.Text = "Help";
            // 
            // showManualToolStripMenuItem
            // 
            showManualToolStripMenuItem.Name = "showManualToolStripMenuItem";
            showManualToolStripMenuItem.ShortcutKeys = Keys.F1;
            showManualToolStripMenuItem.Size = new Size(165, 22);
            showManualToolStripMenuItem.Text = "Show manual";
            showManualToolStripMenuItem.Click += showManualToolStripMenuItem_Click;
            // 
            // sendLogsToolStripMenuItem
            // 
            sendLogsToolStripMenuItem.Name = "sendLogsToolStripMenuItem";
            sendLogsToolStripMenuItem.Size = new Size(165, 22);
            sendLogsToolStripMenuItem.Text = "Send logs";
            sendLogsToolStripMenuItem.Click += sendLogsToolStripMenuItem_Click;
            // 
            // labelBaseAngle
            // 
            labelBaseAngle.Location = new Point(76, 21);
            labelBaseAngle.Margin = new Padding(0);
            labelBaseAngle.Name = "labelBaseAngle";
            labelBaseAngle.Size = new Size(64, 29);
            labelBaseAngle.TabIndex = 25;
            labelBaseAngle.Text = "base\r\nang [deg]";
            labelBaseAngle.TextAlign = ContentAlignment.BottomCenter;
            // 
            // labelN
            // 
            labelN.Location = new Point(7, 58);
            labelN.Margin = new Padding(0, 3, 0, 0);
            labelN.Name = "labelN";
            labelN.Size = new Size(106, 13);
            labelN.TabIndex = 27;
            labelN.Text = "N";
            labelN.TextAlign = ContentAlignment.MiddleCenter;
            // 
            // labelStep
            // 
            labelStep.Location = new Point(146, 21);
            labelStep.Margin = new Padding(0);
            labelStep.Name = "labelStep";
            labelStep.Size = new Size(64, 29);
            labelStep.TabIndex = 29;
            labelStep.Text = "step [cm]";
            labelStep.TextAlign = ContentAlignment.BottomCenter;
            // 
            // labelVmin
            // 
            labelVmin.AutoSize = true;
            labelVmin.Location = new Point(1, 431);
            labelVmin.Margin = new Padding(3, 3, 3, 4);
            labelVmin.Name = "labelVmin";
            labelVmin.Size = new Size(62, 13);
            labelVmin.TabIndex = 34;
            labelVmin.Text = "v_min [m/s]";
            // 
            // labelVmax
            // 
            labelVmax.AutoSize = true;
            labelVmax.Location = new Point(103, 431);
            labelVmax.Margin = new Padding(3, 3, 3, 4);
            labelVmax.Name = "labelVmax";
            labelVmax.Size = new Size(65, 13);
            labelVmax.TabIndex = 36;
            labelVmax.Text = "v_max [m/s]";
            // 
            // labelLogs
            // 
            labelLogs.AutoSize = true;
            labelLogs.Location = new Point(5, 85);
            labelLogs.Name = "labelLogs";
            labelLogs.Size = new Size(30, 13);
            labelLogs.TabIndex = 37;
            labelLogs.Text = "Logs";
            // 
            // buttonDeleteSelectedTime
            // 
            buttonDeleteSelectedTime.Location = new Point(6, 126);
            buttonDeleteSelectedTime.Margin = new Padding(3, 3, 3, 1);
            buttonDeleteSelectedTime.Name = "buttonDeleteSelectedTime";
            buttonDeleteSelectedTime.Size = new Size(108, 26);
            buttonDeleteSelectedTime.TabIndex = 41;
            buttonDeleteSelectedTime.Text = "Delete selected";
            buttonDeleteSelectedTime.UseVisualStyleBackColor = true;
            buttonDeleteSelectedTime.Click += buttonDeleteSelectedTime_Click;
            // 
            // buttonDeleteSelectedRow
            // 
            buttonDeleteSelectedRow.Location = new Point(292, 47);
            buttonDeleteSelectedRow.Name = "buttonDeleteSelectedRow";
            buttonDeleteSelectedRow.Size = new Size(115, 26);
            buttonDeleteSelectedRow.TabIndex = 42;
            buttonDeleteSelectedRow.Text = "Delete selected";
            buttonDeleteSelectedRow.UseVisualStyleBackColor = true;
            buttonDeleteSelectedRow.Click += buttonDeleteSelectedRow_Click;
            // 
            // separatorPanel
            // 
            separatorPanel.BackColor = SystemColors.ControlDark;
            separatorPanel.Location = new Point(8, 78);
            separatorPanel.Name = "separatorPanel";
            separatorPanel.Size = new Size(513, 1);
            separatorPanel.TabIndex = 44;
            // 
            // dataGridViewMeasurements
            // 
            dataGridViewMeasurements.AllowUserToAddRows = false;
            dataGridViewMeasurements.AllowUserToDeleteRows = false;
            dataGridViewMeasurements.AllowUserToResizeRows = false;
            dataGridViewCellStyle.BackColor = SystemColors.ControlLight;
            dataGridViewMeasurements.AlternatingRowsDefaultCellStyle = dataGridViewCellStyle;
            dataGridViewMeasurements.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left;
            dataGridViewMeasurements.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.AllCells;
            dataGridViewCellStyle2.Alignment = DataGridViewContentAlignment.MiddleCenter;
            dataGridViewCellStyle2.BackColor = SystemColors.Control;
            dataGridViewCellStyle2.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, 0);
            dataGridViewCellStyle2.ForeColor = SystemColors.WindowText;
            dataGridViewCellStyle2.SelectionBackColor = SystemColors.Highlight;
            dataGridViewCellStyle2.SelectionForeColor = SystemColors.HighlightText;
            dataGridViewCellStyle2.WrapMode = DataGridViewTriState.True;
            dataGridViewMeasurements.ColumnHeadersDefaultCellStyle = dataGridViewCellStyle2;
            dataGridViewMeasurements.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            dataGridViewMeasurements.Columns.AddRange(new DataGridViewColumn[] { distanceColumn, angleColumn, timeColumn, velocityColumn, numColumn, errorColumn });
            dataGridViewCellStyle3.Alignment = DataGridViewContentAlignment.MiddleRight;
            dataGridViewCellStyle3.BackColor = SystemColors.Window;
            dataGridViewCellStyle3.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, 0);
            dataGridViewCellStyle3.ForeColor = SystemColors.ControlText;
            dataGridViewCellStyle3.Padding = new Padding(0, 0, 3, 1);
            dataGridViewCellStyle3.SelectionBackColor = SystemColors.Highlight;
            dataGridViewCellStyle3.SelectionForeColor = SystemColors.HighlightText;
            dataGridViewCellStyle3.WrapMode = DataGridViewTriState.False;
            dataGridViewMeasurements.DefaultCellStyle = dataGridViewCellStyle3;
            dataGridViewMeasurements.Location = new Point(6, 79);
            dataGridViewMeasurements.Margin = new Padding(3, 3, 3, 0);
            dataGridViewMeasurements.MultiSelect = false;
            dataGridViewMeasurements.Name = "dataGridViewMeasurements";
            dataGridViewMeasurements.ReadOnly = true;
            dataGridViewMeasurements.RowHeadersVisible = false;
            dataGridViewMeasurements.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            dataGridViewMeasurements.Size = new Size(400, 207);
            dataGridViewMeasurements.TabIndex = 45;
            dataGridViewMeasurements.SelectionChanged += dataGridViewMeasurements_SelectionChanged;
            dataGridViewMeasurements.DoubleClick += dataGridViewMeasurements_DoubleClick;
            // 
            // distanceColumn
            // 
            distanceColumn.AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
            distanceColumn.HeaderText = "dist [m]";
            distanceColumn.Name = "distanceColumn";
            distanceColumn.ReadOnly = true;
            distanceColumn.SortMode = DataGridViewColumnSortMode.NotSortable;
            distanceColumn.Width = 70;
            // 
            // angleColumn
            // 
            angleColumn.AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
            angleColumn.HeaderText = "angle";
            angleColumn.Name = "angleColumn";
            angleColumn.ReadOnly = true;
            angleColumn.SortMode = DataGridViewColumnSortMode.NotSortable;
            angleColumn.Width = 69;
            // 
            // timeColumn
            // 
            timeColumn.AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
            timeColumn.HeaderText = "time [µs]";
            timeColumn.Name = "timeColumn";
            timeColumn.ReadOnly = true;
            timeColumn.SortMode = DataGridViewColumnSortMode.NotSortable;
            timeColumn.Width = 70;
            // 
            // velocityColumn
            // 
            velocityColumn.AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
            velocityColumn.HeaderText = "v [m/s]";
            velocityColumn.Name = "velocityColumn";
            velocityColumn.ReadOnly = true;
            velocityColumn.SortMode = DataGridViewColumnSortMode.NotSortable;
            velocityColumn.Width = 68;
            // 
            // numColumn
            // 
            numColumn.AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
            numColumn.HeaderText = "#";
            numColumn.Name = "numColumn";
            numColumn.ReadOnly = true;
            numColumn.SortMode = DataGridViewColumnSortMode.NotSortable;
            numColumn.Width = 35;
            // 
            // errorColumn
            // 
            errorColumn.AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
            errorColumn.HeaderText = "err";
            errorColumn.Name = "errorColumn";
            errorColumn.ReadOnly = true;
            errorColumn.SortMode = DataGridViewColumnSortMode.NotSortable;
            errorColumn.Width = 65;
            // 
            // buttonDeleteLastRow
            // 
            buttonDeleteLastRow.Location = new Point(292, 15);
            buttonDeleteLastRow.Name = "buttonDeleteLastRow";
            buttonDeleteLastRow.Size = new Size(115, 26);
            buttonDeleteLastRow.TabIndex = 46;
            buttonDeleteLastRow.Text = "Delete last";
            buttonDeleteLastRow.UseVisualStyleBackColor = true;
            buttonDeleteLastRow.Click += buttonDeleteLastRow_Click;
            // 
            // languagesComboBox
            // 
            languagesComboBox.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            languagesComboBox.DrawMode = DrawMode.OwnerDrawFixed;
            languagesComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            languagesComboBox.FormattingEnabled = true;
            languagesComboBox.Location = new Point(816, 27);
            languagesComboBox.Name = "languagesComboBox";
            languagesComboBox.Size = new Size(150, 21);
            languagesComboBox.TabIndex = 47;
            languagesComboBox.DrawItem += languagesComboBox_DrawItem;
            languagesComboBox.SelectedIndexChanged += languagesComboBox_SelectedIndexChanged;
            // 
            // checkBoxAutoIncrement
            // 
            checkBoxAutoIncrement.Location = new Point(7, 19);
            checkBoxAutoIncrement.Margin = new Padding(4, 3, 3, 3);
            checkBoxAutoIncrement.Name = "checkBoxAutoIncrement";
            checkBoxAutoIncrement.Size = new Size(107, 33);
            checkBoxAutoIncrement.TabIndex = 48;
            checkBoxAutoIncrement.Text = "Auto increment";
            checkBoxAutoIncrement.UseVisualStyleBackColor = true;
            checkBoxAutoIncrement.CheckedChanged += checkBoxAutoIncrement_CheckedChanged;
            // 
            // labelRootCollarDiameter
            // 
            labelRootCollarDiameter.Location = new Point(3, 16);
            labelRootCollarDiameter.Margin = new Padding(0);
            labelRootCollarDiameter.Name = "labelRootCollarDiameter";
            labelRootCollarDiameter.Size = new Size(87, 32);
            labelRootCollarDiameter.TabIndex = 50;
            labelRootCollarDiameter.Text = "root collar\r\ndiameter [m]";
            labelRootCollarDiameter.TextAlign = ContentAlignment.MiddleCenter;
            // 
            // textBoxAngle
            // 
            textBoxAngle.BorderStyle = BorderStyle.FixedSingle;
            textBoxAngle.Location = new Point(7, 119);
            textBoxAngle.Name = "textBoxAngle";
            textBoxAngle.ReadOnly = true;
            textBoxAngle.Size = new Size(106, 20);
            textBoxAngle.TabIndex = 51;
            // 
            // buttonDeleteAllTimes
            // 
            buttonDeleteAllTimes.Location = new Point(6, 156);
            buttonDeleteAllTimes.Name = "buttonDeleteAllTimes";
            buttonDeleteAllTimes.Size = new Size(108, 26);
            buttonDeleteAllTimes.TabIndex = 52;
            buttonDeleteAllTimes.Text = "Delete all";
            buttonDeleteAllTimes.UseVisualStyleBackColor = true;
            buttonDeleteAllTimes.Click += buttonDeleteAllTimes_Click;
            // 
            // drawFutureMeasurementLocationsCheckBox
            // 
            drawFutureMeasurementLocationsCheckBox.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            drawFutureMeasurementLocationsCheckBox.AutoSize = true;
            drawFutureMeasurementLocationsCheckBox.Checked = true;
            drawFutureMeasurementLocationsCheckBox.CheckState = CheckState.Checked;
            drawFutureMeasurementLocationsCheckBox.Location = new Point(231, 431);
            drawFutureMeasurementLocationsCheckBox.Margin = new Padding(3, 3, 0, 3);
            drawFutureMeasurementLocationsCheckBox.Name = "drawFutureMeasurementLocationsCheckBox";
            drawFutureMeasurementLocationsCheckBox.Size = new Size(180, 17);
            drawFutureMeasurementLocationsCheckBox.TabIndex = 53;
            drawFutureMeasurementLocationsCheckBox.Text = "Draw next measurement location";
            drawFutureMeasurementLocationsCheckBox.UseVisualStyleBackColor = true;
            drawFutureMeasurementLocationsCheckBox.CheckedChanged += drawFutureMeasurementLocationsCheckBox_CheckedChanged;
            drawFutureMeasurementLocationsCheckBox.EnabledChanged += drawFutureMeasurementLocationsCheckBox_EnabledChanged;
            // 
            // groupBoxTree
            // 
            groupBoxTree.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            groupBoxTree.Controls.Add(numericUpDownRootCollarDiameter);
            groupBoxTree.Controls.Add(labelRootCollarDiameter);
            groupBoxTree.Location = new Point(8, 491);
            groupBoxTree.Name = "groupBoxTree";
            groupBoxTree.Size = new Size(93, 84);
            groupBoxTree.TabIndex = 55;
            groupBoxTree.TabStop = false;
            groupBoxTree.Text = "Tree";
            // 
            // numericUpDownRootCollarDiameter
            // 
            numericUpDownRootCollarDiameter.DefaultDecimalPlaces = 2;
            numericUpDownRootCollarDiameter.Increment = new decimal(new int[] { 1, 0, 0, 131072 });
            numericUpDownRootCollarDiameter.Location = new Point(7, 56);
            numericUpDownRootCollarDiameter.Margin = new Padding(0);
            numericUpDownRootCollarDiameter.MaxDecimalPlaces = 3;
            numericUpDownRootCollarDiameter.Minimum = new decimal(new int[] { 1, 0, 0, 131072 });
            numericUpDownRootCollarDiameter.Name = "numericUpDownRootCollarDiameter";
            numericUpDownRootCollarDiameter.Size = new Size(79, 20);
            numericUpDownRootCollarDiameter.TabIndex = 49;
            numericUpDownRootCollarDiameter.Value = new decimal(new int[] { 5, 0, 0, 65536 });
            numericUpDownRootCollarDiameter.ValueChanged += numericUpDownRootCollarDiameter_ValueChanged;
            // 
            // groupBoxRings
            // 
            groupBoxRings.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left;
            groupBoxRings.Controls.Add(buttonEditRing);
            groupBoxRings.Controls.Add(dataGridViewRings);
            groupBoxRings.Controls.Add(buttonRemoveRing);
            groupBoxRings.Controls.Add(buttonAddRing);
            groupBoxRings.Location = new Point(8, 281);
            groupBoxRings.Name = "groupBoxRings";
            groupBoxRings.Size = new Size(93, 204);
            groupBoxRings.TabIndex = 56;
            groupBoxRings.TabStop = false;
            groupBoxRings.Text = "Rings";
            // 
            // buttonEditRing
            // 
            buttonEditRing.FlatAppearance.BorderSize = 0;
            buttonEditRing.FlatStyle = FlatStyle.Flat;
            buttonEditRing.Image = (Image)resources.GetObject("buttonEditRing.Image");
            buttonEditRing.ImageAlign = ContentAlignment.MiddleLeft;
            buttonEditRing.Location = new Point(4, 71);
            buttonEditRing.Margin = new Padding(1, 0, 1, 3);
            buttonEditRing.Name = "buttonEditRing";
            buttonEditRing.Size = new Size(85, 26);
            buttonEditRing.TabIndex = 60;
            buttonEditRing.Text = "Edit";
            buttonEditRing.TextImageRelation = TextImageRelation.ImageBeforeText;
            buttonEditRing.UseVisualStyleBackColor = true;
            buttonEditRing.Click += buttonEditRing_Click;
            // 
            // dataGridViewRings
            // 
            dataGridViewRings.AllowUserToAddRows = false;
            dataGridViewRings.AllowUserToDeleteRows = false;
            dataGridViewRings.AllowUserToResizeRows = false;
            dataGridViewCellStyle4.BackColor = SystemColors.ControlLight;
            dataGridViewRings.AlternatingRowsDefaultCellStyle = dataGridViewCellStyle4;
            dataGridViewRings.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            dataGridViewRings.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.AllCells;
            dataGridViewCellStyle5.Alignment = DataGridViewContentAlignment.MiddleCenter;
            dataGridViewCellStyle5.BackColor = SystemColors.Control;
            dataGridViewCellStyle5.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, 0);
            dataGridViewCellStyle5.ForeColor = SystemColors.WindowText;
            dataGridViewCellStyle5.SelectionBackColor = SystemColors.Highlight;
            dataGridViewCellStyle5.SelectionForeColor = SystemColors.HighlightText;
            dataGridViewCellStyle5.WrapMode = DataGridViewTriState.True;
            dataGridViewRings.ColumnHeadersDefaultCellStyle = dataGridViewCellStyle5;
            dataGridViewRings.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            dataGridViewRings.Columns.AddRange(new DataGridViewColumn[] { ringRadiusColumn });
            dataGridViewCellStyle6.Alignment = DataGridViewContentAlignment.MiddleRight;
            dataGridViewCellStyle6.BackColor = SystemColors.Window;
            dataGridViewCellStyle6.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, 0);
            dataGridViewCellStyle6.ForeColor = SystemColors.ControlText;
            dataGridViewCellStyle6.SelectionBackColor = SystemColors.Highlight;
            dataGridViewCellStyle6.SelectionForeColor = SystemColors.HighlightText;
            dataGridViewCellStyle6.WrapMode = DataGridViewTriState.False;
            dataGridViewRings.DefaultCellStyle = dataGridViewCellStyle6;
            dataGridViewRings.Location = new Point(6, 103);
            dataGridViewRings.MultiSelect = false;
            dataGridViewRings.Name = "dataGridViewRings";
            dataGridViewRings.ReadOnly = true;
            dataGridViewRings.RowHeadersVisible = false;
            dataGridViewRings.RowTemplate.Height = 24;
            dataGridViewRings.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            dataGridViewRings.Size = new Size(84, 95);
            dataGridViewRings.TabIndex = 59;
            dataGridViewRings.SelectionChanged += dataGridViewRings_SelectionChanged;
            dataGridViewRings.DoubleClick += dataGridViewRings_DoubleClick;
            // 
            // ringRadiusColumn
            // 
            ringRadiusColumn.AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
            dataGridViewCellStyle7.Alignment = DataGridViewContentAlignment.MiddleCenter;
            ringRadiusColumn.DefaultCellStyle = dataGridViewCellStyle7;
            ringRadiusColumn.HeaderText = "r [m]";
            ringRadiusColumn.Name = "ringRadiusColumn";
            ringRadiusColumn.ReadOnly = true;
            ringRadiusColumn.SortMode = DataGridViewColumnSortMode.NotSortable;
            ringRadiusColumn.Width = 40;
            // 
            // buttonRemoveRing
            // 
            buttonRemoveRing.FlatAppearance.BorderSize = 0;
            buttonRemoveRing.FlatStyle = FlatStyle.Flat;
            buttonRemoveRing.Image = (Image)resources.GetObject("buttonRemoveRing.Image");
            buttonRemoveRing.ImageAlign = ContentAlignment.MiddleLeft;
            buttonRemoveRing.Location = new Point(4, 45);
            buttonRemoveRing.Margin = new Padding(1, 0, 1, 0);
            buttonRemoveRing.Name = "buttonRemoveRing";
            buttonRemoveRing.Size = new Size(85, 26);
            buttonRemoveRing.TabIndex = 1;
            buttonRemoveRing.Text = "Remove";
            buttonRemoveRing.TextImageRelation = TextImageRelation.ImageBeforeText;
            buttonRemoveRing.UseVisualStyleBackColor = true;
            buttonRemoveRing.Click += buttonRemoveRing_Click;
            // 
            // buttonAddRing
            // 
            buttonAddRing.FlatAppearance.BorderSize = 0;
            buttonAddRing.FlatStyle = FlatStyle.Flat;
            buttonAddRing.Image = (Image)resources.GetObject("buttonAddRing.Image");
            buttonAddRing.ImageAlign = ContentAlignment.MiddleLeft;
            buttonAddRing.Location = new Point(4, 19);
            buttonAddRing.Margin = new Padding(1, 3, 1, 0);
            buttonAddRing.Name = "buttonAddRing";
            buttonAddRing.Size = new Size(85, 26);
            buttonAddRing.TabIndex = 0;
            buttonAddRing.Text = "Add";
            buttonAddRing.TextImageRelation = TextImageRelation.ImageBeforeText;
            buttonAddRing.UseVisualStyleBackColor = true;
            buttonAddRing.Click += buttonAddRing_Click;
            // 
            // groupBoxLocation
            // 
            groupBoxLocation.Controls.Add(numericUpDownN);
            groupBoxLocation.Controls.Add(labelN);
            groupBoxLocation.Controls.Add(checkBoxAutoIncrement);
            groupBoxLocation.Controls.Add(textBoxAngle);
            groupBoxLocation.Controls.Add(labelAngle);
            groupBoxLocation.Location = new Point(401, 85);
            groupBoxLocation.Name = "groupBoxLocation";
            groupBoxLocation.Size = new Size(120, 147);
            groupBoxLocation.TabIndex = 57;
            groupBoxLocation.TabStop = false;
            groupBoxLocation.Text = "Location";
            // 
            // numericUpDownN
            // 
            numericUpDownN.Location = new Point(7, 74);
            numericUpDownN.Margin = new Padding(0, 0, 0, 3);
            numericUpDownN.MaxDecimalPlaces = 0;
            numericUpDownN.Name = "numericUpDownN";
            numericUpDownN.Size = new Size(106, 20);
            numericUpDownN.TabIndex = 26;
            numericUpDownN.ValueChanged += numericUpDownN_ValueChanged;
            // 
            // groupBoxCurrentRing
            // 
            groupBoxCurrentRing.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left;
            groupBoxCurrentRing.Controls.Add(textBoxStep);
            groupBoxCurrentRing.Controls.Add(textBoxRadius);
            groupBoxCurrentRing.Controls.Add(textBoxBaseAngle);
            groupBoxCurrentRing.Controls.Add(labelRadius);
            groupBoxCurrentRing.Controls.Add(labelBaseAngle);
            groupBoxCurrentRing.Controls.Add(labelStep);
            groupBoxCurrentRing.Controls.Add(dataGridViewMeasurements);
            groupBoxCurrentRing.Controls.Add(buttonDeleteLastRow);
            groupBoxCurrentRing.Controls.Add(buttonDeleteSelectedRow);
            groupBoxCurrentRing.Location = new Point(108, 281);
            groupBoxCurrentRing.Name = "groupBoxCurrentRing";
            groupBoxCurrentRing.Size = new Size(413, 294);
            groupBoxCurrentRing.TabIndex = 58;
            groupBoxCurrentRing.TabStop = false;
            groupBoxCurrentRing.Text = "Current ring";
            // 
            // textBoxStep
            // 
            textBoxStep.BorderStyle = BorderStyle.FixedSingle;
            textBoxStep.Location = new Point(146, 53);
            textBoxStep.Name = "textBoxStep";
            textBoxStep.ReadOnly = true;
            textBoxStep.Size = new Size(64, 20);
            textBoxStep.TabIndex = 54;
            // 
            // textBoxRadius
            // 
            textBoxRadius.BorderStyle = BorderStyle.FixedSingle;
            textBoxRadius.Location = new Point(6, 53);
            textBoxRadius.Name = "textBoxRadius";
            textBoxRadius.ReadOnly = true;
            textBoxRadius.Size = new Size(64, 20);
            textBoxRadius.TabIndex = 53;
            // 
            // textBoxBaseAngle
            // 
            textBoxBaseAngle.BorderStyle = BorderStyle.FixedSingle;
            textBoxBaseAngle.Location = new Point(76, 53);
            textBoxBaseAngle.Name = "textBoxBaseAngle";
            textBoxBaseAngle.ReadOnly = true;
            textBoxBaseAngle.Size = new Size(64, 20);
            textBoxBaseAngle.TabIndex = 52;
            // 
            // groupBoxTime
            // 
            groupBoxTime.Controls.Add(buttonDeleteAllTimes);
            groupBoxTime.Controls.Add(buttonDeleteSelectedTime);
            groupBoxTime.Controls.Add(listBoxTime);
            groupBoxTime.Location = new Point(275, 85);
            groupBoxTime.Name = "groupBoxTime";
            groupBoxTime.Size = new Size(120, 190);
            groupBoxTime.TabIndex = 59;
            groupBoxTime.TabStop = false;
            groupBoxTime.Text = "Time (µs)";
            // 
            // numericUpDownVmin
            // 
            numericUpDownVmin.Increment = new decimal(new int[] { 50, 0, 0, 0 });
            numericUpDownVmin.Location = new Point(4, 448);
            numericUpDownVmin.Margin = new Padding(0, 0, 3, 4);
            numericUpDownVmin.MaxDecimalPlaces = 0;
            numericUpDownVmin.Maximum = new decimal(new int[] { 10000, 0, 0, 0 });
            numericUpDownVmin.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
            numericUpDownVmin.Name = "numericUpDownVmin";
            numericUpDownVmin.Size = new Size(96, 20);
            numericUpDownVmin.TabIndex = 33;
            numericUpDownVmin.Value = new decimal(new int[] { 1000, 0, 0, 0 });
            numericUpDownVmin.ValueChanged += numericUpDownVmin_ValueChanged;
            // 
            // numericUpDownVmax
            // 
            numericUpDownVmax.Increment = new decimal(new int[] { 50, 0, 0, 0 });
            numericUpDownVmax.Location = new Point(106, 448);
            numericUpDownVmax.Margin = new Padding(3, 0, 0, 4);
            numericUpDownVmax.MaxDecimalPlaces = 0;
            numericUpDownVmax.Maximum = new decimal(new int[] { 10000, 0, 0, 0 });
            numericUpDownVmax.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
            numericUpDownVmax.Name = "numericUpDownVmax";
            numericUpDownVmax.Size = new Size(96, 20);
            numericUpDownVmax.TabIndex = 35;
            numericUpDownVmax.Value = new decimal(new int[] { 2000, 0, 0, 0 });
            numericUpDownVmax.ValueChanged += numericUpDownVmax_ValueChanged;
            // 
            // tabControl
            // 
            tabControl.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            tabControl.Controls.Add(tabPageRootMap);
            tabControl.Controls.Add(tabPageVelocityChart);
            tabControl.Location = new Point(528, 58);
            tabControl.Name = "tabControl";
            tabControl.SelectedIndex = 0;
            tabControl.Size = new Size(438, 517);
            tabControl.TabIndex = 61;
            tabControl.SelectedIndexChanged += tabControl_SelectedIndexChanged;
            // 
            // tabPageRootMap
            // 
            tabPageRootMap.Controls.Add(renderControl);
            tabPageRootMap.Controls.Add(labelVmin);
            tabPageRootMap.Controls.Add(numericUpDownVmax);
            tabPageRootMap.Controls.Add(labelVmax);
            tabPageRootMap.Controls.Add(numericUpDownVmin);
            tabPageRootMap.Controls.Add(drawFutureMeasurementLocationsCheckBox);
            tabPageRootMap.Location = new Point(4, 22);
            tabPageRootMap.Name = "tabPageRootMap";
            tabPageRootMap.Padding = new Padding(1, 3, 0, 0);
            tabPageRootMap.Size = new Size(430, 491);
            tabPageRootMap.TabIndex = 0;
            tabPageRootMap.Text = "Map";
            tabPageRootMap.UseVisualStyleBackColor = true;
            // 
            // renderControl
            // 
            renderControl.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            renderControl.Location = new Point(4, 6);
            renderControl.Margin = new Padding(3, 3, 6, 3);
            renderControl.Name = "renderControl";
            renderControl.Padding = new Padding(3);
            renderControl.Size = new Size(425, 419);
            renderControl.TabIndex = 54;
            renderControl.Text = "renderControl1";
            renderControl.SizeChanged += renderControl_SizeChanged;
            // 
            // tabPageVelocityChart
            // 
            tabPageVelocityChart.Location = new Point(4, 22);
            tabPageVelocityChart.Name = "tabPageVelocityChart";
            tabPageVelocityChart.Padding = new Padding(4, 6, 6, 5);
            tabPageVelocityChart.Size = new Size(430, 491);
            tabPageVelocityChart.TabIndex = 1;
            tabPageVelocityChart.Text = "Chart";
            tabPageVelocityChart.UseVisualStyleBackColor = true;
            tabPageVelocityChart.SizeChanged += tabPageChart_SizeChanged;
            // 
            // batteryControl
            // 
            batteryControl.AutoSize = true;
            batteryControl.Location = new Point(521, 27);
            batteryControl.Margin = new Padding(0, 3, 3, 3);
            batteryControl.Name = "batteryControl";
            batteryControl.Size = new Size(70, 22);
            batteryControl.TabIndex = 60;
            // 
            // connectionControl
            // 
            connectionControl.Location = new Point(5, 27);
            connectionControl.Margin = new Padding(0, 3, 0, 3);
            connectionControl.Name = "connectionControl";
            connectionControl.Size = new Size(517, 49);
            connectionControl.TabIndex = 43;
            // 
            // MainForm
            // 
            AllowDrop = true;
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(972, 582);
            Controls.Add(tabControl);
            Controls.Add(batteryControl);
            Controls.Add(groupBoxTime);
            Controls.Add(groupBoxCurrentRing);
            Controls.Add(groupBoxLocation);
            Controls.Add(groupBoxRings);
            Controls.Add(groupBoxTree);
            Controls.Add(languagesComboBox);
            Controls.Add(separatorPanel);
            Controls.Add(connectionControl);
            Controls.Add(labelLogs);
            Controls.Add(buttonStore);
            Controls.Add(richTextBoxLogs);
            Controls.Add(menuStrip1);
            Icon = (Icon)resources.GetObject("$this.Icon");
            MainMenuStrip = menuStrip1;
            MinimumSize = new Size(988, 621);
            Name = "MainForm";
            SizeGripStyle = SizeGripStyle.Show;
            Text = "Contoso Root Detector";
            FormClosing += MainForm_FormClosing;
            Load += MainForm_Load;
            SizeChanged += MainForm_SizeChanged;
            DragDrop += MainForm_DragDrop;
            DragEnter += MainForm_DragEnter;
            menuStrip1.ResumeLayout(false);
            menuStrip1.PerformLayout();
            ((ISupportInitialize)dataGridViewMeasurements).EndInit();
            groupBoxTree.ResumeLayout(false);
            groupBoxRings.ResumeLayout(false);
            ((ISupportInitialize)dataGridViewRings).EndInit();
            groupBoxLocation.ResumeLayout(false);
            groupBoxLocation.PerformLayout();
            groupBoxCurrentRing.ResumeLayout(false);
            groupBoxCurrentRing.PerformLayout();
            groupBoxTime.ResumeLayout(false);
            tabControl.ResumeLayout(false);
            tabPageRootMap.ResumeLayout(false);
            tabPageRootMap.PerformLayout();
            ResumeLayout(false);
            PerformLayout();
		}

		/// <summary>
		/// The title is the translated form name, " v", the version, " - ", the file name, and "*"
		/// when there are unsaved changes.
		/// </summary>
		private void SetFormTitle() {
			string projectIndicator = (isProjectModified ? "*" : string.Empty);
			this.Text = Translations.Get("MainForm") + " v" + VersionString + " - " + CurrentProjectFileName + projectIndicator;
		}

		/// <summary>
		/// Unsaved projects show the translated unnamed name with ".rdm" appended.
		/// </summary>
		private string CurrentProjectFileName => string.IsNullOrEmpty(currentProjectFilePath) ? (Translations.Get("unnamedProjectName") + ".rdm") : Path.GetFileName(currentProjectFilePath);
		
		/// <summary>
		/// Every edit path calls this, so the title "*" always follows the flag.
		/// </summary>
		private void MarkProjectAsModified() {
			isProjectModified = true;
			SetFormTitle();
		}

		/// <summary>
		/// Creates the folder if it is missing on every call, so callers can write into it at once.
		/// </summary>
		public static string/*!*/ GetAppDirectory() {
			string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "rootdetector2");
			Directory.CreateDirectory(dir);
			return dir;
		}

		/// <summary>
		/// Runs after construction. It restores the last devices from settings, connects the reader
		/// to comm, opens a project passed on the command line, starts Bluetooth searches, creates
		/// the chart, sizes the map and syncs the controls with the project.
		/// </summary>
		private void MainForm_Load(object sender, EventArgs e) {
			string projectFilePath = null;
			richTextBoxLogs.AllowDrop = true;
			richTextBoxLogs.DragEnter += MainForm_DragEnter;
			richTextBoxLogs.DragDrop += MainForm_DragDrop;
			try {
				recentProjectFilePaths = RecentProjects.TryLoad();
				connectionControl.AppendOrUpdateSerialDevices_CallFromUI(comm.GetAvailableDevices());
				if (settings != null) {
					DeviceInfo mcu, ble;
					DeviceInfo.From(settings, out mcu, out ble);
					connectionControl.LastBleDeviceOpened_CallFromUI = ble;
					connectionControl.SelectedSerialDevice_CallFromUI = mcu;
				}
				// From here on, received data reaches the reader, which in turn calls
				// dataReceiveInt.
				comm.dataReceiveCallback = zennorioReader.dataReceived;
				
				string[] cmdLineArgs = Environment.GetCommandLineArgs().Skip(1).ToArray();
				// Only the first argument is used, and only if the file exists and ends with .rdm
				// in any letter case.
				if (cmdLineArgs.Length > 0 && File.Exists(cmdLineArgs[0]) && cmdLineArgs[0].EndsWith(".rdm", StringComparison.OrdinalIgnoreCase)) {
					projectFilePath = cmdLineArgs[0];
					openMeasurements(projectFilePath);
				}

				comm.TryStartBleSearch();
				comm.TryStartBtClassicSearch();
				RootDetector2ErrorReport.BeginSendUnsentReports();
				FillLanguageComboBox();
				checkBoxAutoIncrement.Checked = true;
				UpdateTimeListboxDeleteButtons();
				SoundPlayer.LoadSounds();

				InitializeScottPlot();
				// Called directly so the map is laid out as a square before it is first painted.
				renderControl_SizeChanged(renderControl, EventArgs.Empty);
				OnProjectChanged();
			}
			catch (Exception ex) {
				if (!string.IsNullOrEmpty(projectFilePath)) ex.Data.SafeAdd("ProjectPathThatFailedToOpen", projectFilePath);
				HandleException(ex, onReportCreated: report => report.TryAddFileToZipRoot(projectFilePath));
			}
		}

		/// <summary>
		/// Choosing Cancel in the save prompt cancels closing. The window rect is saved only when
		/// closing goes ahead, and a failure to save it is only logged.
		/// </summary>
		private void MainForm_FormClosing(object sender, FormClosingEventArgs e) {
			try {
				OfferProjectSaveIfModified(out bool cancel);
				try {
					if (!cancel) SaveWindowRect(this, settings);
				}
				catch (Exception ex) { FLog.Error("Failed to save WindowRect!", ex); }
				e.Cancel = cancel;
			}
			catch (Exception ex) { HandleException(ex); }
		}

		private void Application_ThreadException(object sender, ThreadExceptionEventArgs ex) {
			try {
				if (ex.Exception != null) HandleException(ex.Exception);
			}
			catch (Exception ex2) {
				FLog.Error("Failed to handle Application.ThreadException!", ex2);
			}
		}

		private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e) {
			try {
				var ex = e.ExceptionObject as Exception;
				if (ex != null) HandleException(ex);
			}
			catch (Exception ex) {
				FLog.Error("Failed to handle AppDomain.CurrentDomain.UnhandledException!", ex);
			}
		}

		private void exitToolStripMenuItem_Click(object sender, EventArgs e) {
			try {
				Close();
			}
			catch (Exception ex) { HandleException(ex); }
		}

        /// <summary>
        /// Keeps the map square: it takes the largest square that fits the tab after leaving room
        /// for the speed controls, then moves those controls just below it. The early return also
        /// ends the re-entry caused by setting Size, which raises SizeChanged again.
        /// </summary>
        private void renderControl_SizeChanged(object sender, EventArgs e) {
			try {
				var loc = renderControl.Location;
				var margin = renderControl.Margin;
				var padding = tabPageRootMap.Padding;
				var controlArea = new Rectangle(loc.X, loc.Y, 
					width:  tabPageRootMap.ClientSize.Width  - loc.X - margin.Right  - padding.Right,
					height: tabPageRootMap.ClientSize.Height - loc.Y - margin.Bottom - padding.Bottom);
					
				int maxControlHeight = labelVmin.Height + labelVmin.Margin.Vertical + numericUpDownVmin.Height + numericUpDownVmin.Margin.Vertical;
				int chkHeight = drawFutureMeasurementLocationsCheckBox.Height + drawFutureMeasurementLocationsCheckBox.Margin.Vertical;
                // Reserves the height of the taller of the two stacks below the map: the label
                // with its speed box, or the checkbox.
                controlArea.Height -= Math.Max(maxControlHeight, chkHeight);

				int size = Math.Min(controlArea.Width, controlArea.Height);
				var newSize = new Size(size, size);
                if (renderControl.Size == newSize) return; // Belt and suspenders
                renderControl.Size = newSize;

				labelVmin.Top            = renderControl.Bottom + renderControl.Margin.Bottom + labelVmin.Margin.Top;
				numericUpDownVmin.Top    = labelVmin.Bottom + labelVmin.Margin.Bottom + numericUpDownVmin.Margin.Top;
				drawFutureMeasurementLocationsCheckBox.Top  = renderControl.Bottom + renderControl.Margin.Bottom + drawFutureMeasurementLocationsCheckBox.Margin.Top;
				drawFutureMeasurementLocationsCheckBox.Left = renderControl.Right - drawFutureMeasurementLocationsCheckBox.Width + 7;
				labelVmax.Top            = labelVmin.Top;
				numericUpDownVmax.Top    = numericUpDownVmin.Top;
				this.TryBeginInvoke(() => { try {
					renderControl.ForceRepaint();
				} catch (Exception ex) { HandleException(ex); } });
			}
			catch (Exception ex) { HandleException(ex); }
        }

		/// <summary>
		/// Delete selected needs a selection, and Delete all needs at least one time.
		/// </summary>
		private void UpdateTimeListboxDeleteButtons() {
            buttonDeleteSelectedTime.Enabled = listBoxTime.SelectedIndex >= 0;
            buttonDeleteAllTimes.Enabled = listBoxTime.Items.Count > 0;
		}

		private void listBoxTime_SelectedIndexChanged(object sender, EventArgs e) {
			try {
				UpdateTimeListboxDeleteButtons();
			}
			catch (Exception ex) { HandleException(ex); }
		}

		/// <summary>
		/// Removes the same index from timesUs and the list box, which relies on both staying
		/// aligned.
		/// </summary>
		private void buttonDeleteSelectedTime_Click(object sender, EventArgs e) {
			try {
				int idx = listBoxTime.SelectedIndex;
				if (idx == -1) return;
				timesUs.RemoveAt(idx);
				listBoxTime.Items.RemoveAt(idx);
				buttonStore.Enabled = CanClickStoreButton;
				UpdateTimeListboxDeleteButtons();
			}
			catch (Exception ex) { HandleException(ex); }
		}

		private void buttonDeleteAllTimes_Click(object sender, EventArgs e) {
			try {
				timesUs.Clear();
				listBoxTime.Items.Clear();
				buttonStore.Enabled = CanClickStoreButton;
				UpdateTimeListboxDeleteButtons();
			}
			catch (Exception ex) { HandleException(ex); }
		}

		/// <summary>
		/// With auto increment on, N is reset to the ring's next step count; otherwise N keeps its
		/// value.
		/// </summary>
		private void buttonDeleteSelectedRow_Click(object sender, EventArgs e) {
			try {
				var measurement = CurrentMeasurement;
				if (measurement == null) return;
				
				CurrentRing?.Measurements?.Remove(measurement);
				
				if (checkBoxAutoIncrement.Checked) OnSelectedRingChanged();
				else OnCurrentRingModified();

				MarkProjectAsModified();
			} catch (Exception ex) { HandleException(ex); }
		}

		/// <summary>
		/// Removes the measurement added most recently, which is the top row of the grid. With auto
		/// increment on, N steps back by one but not below the box minimum.
		/// </summary>
		private void buttonDeleteLastRow_Click(object sender, EventArgs e) {
			try {
				var measurement = CurrentRing?.Measurements?.LastOrDefault();
				if (measurement == null) return;

				CurrentRing?.Measurements?.Remove(measurement);

				if (checkBoxAutoIncrement.Checked) numericUpDownN.Value = Math.Max(numericUpDownN.Minimum, numericUpDownN.Value.Value - 1);
				
				OnCurrentRingModified();
				MarkProjectAsModified();
			} catch (Exception ex) { HandleException(ex); }
		}

		/// <summary>
		/// Only the first dropped file is opened, after the save prompt.
		/// </summary>
		private void MainForm_DragDrop(object sender, DragEventArgs e) {
			string projectFilePath = null;
			try {
				if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return; // Unsupported format
				
				object droppedObject = e.Data.GetData(DataFormats.FileDrop);
				if (droppedObject == null) return; // Can happen.

				var filenames = (string[])droppedObject; // Null after e.Data.GetDataPresent is impossible as format must match
				if (filenames.Length > 0) {
					OfferProjectSaveIfModified(out bool cancel);
					if (cancel) return;
					projectFilePath = filenames[0];
					openMeasurements(projectFilePath);
				}
			}
			catch (Exception ex) { 
				if (!string.IsNullOrEmpty(projectFilePath)) ex.Data.SafeAdd("ProjectPathThatFailedToOpen", projectFilePath);
				HandleException(ex, onReportCreated: report => report.TryAddFileToZipRoot(projectFilePath));
			}
		}

		private void MainForm_DragEnter(object sender, DragEventArgs e) {
			try {
				if (e.Data.GetDataPresent(DataFormats.FileDrop)) {
					e.Effect = DragDropEffects.Copy;
				}
			}
			catch (Exception ex) { HandleException(ex); }
		}

		/// <summary>
		/// Builds the report from the logs and sends it inside the progress form, which can cancel
		/// the send. Failures are only logged.
		/// </summary>
		private async void sendLogsToolStripMenuItem_Click(object sender, EventArgs e) {
			try {
                await SendFileForm.ShowAsync(task: async (cancellationToken, progress) => {
                    var errorReport = RootDetector2ErrorReport.FromLogs();
					await errorReport.TrySaveAndSendAsync(cancellationToken, progress);
                }, parentForm: this);
			} catch (Exception ex) { FLog.Error("Failed to send error report!", ex); }
		}

		/// <summary>
		/// The selection is saved first, because OnCurrentRingModified rebuilds the table and
		/// clears it.
		/// </summary>
		private void checkBoxAutoIncrement_CheckedChanged(object sender, EventArgs e) { 
			try {
				var measurement = CurrentMeasurement;
				OnCurrentRingModified();
				if (measurement != null) CurrentMeasurement = measurement; // Re-select
				
			} catch (Exception ex) { HandleException(ex); }
		}

		/// <summary>
		/// Future locations are drawn only when the box is checked and enabled and the ring has no
		/// angle override.
		/// </summary>
		private void drawFutureMeasurementLocationsCheckBox_CheckedChanged(object sender, EventArgs e) {
			try {
				var ring = CurrentRing;
				bool hasAngleOverride = ring?.HasAngleOverride ?? false;
				renderControl.DrawFutureMeasurements = drawFutureMeasurementLocationsCheckBox.Checked && !hasAngleOverride && drawFutureMeasurementLocationsCheckBox.Enabled;
				renderControl.ForceRepaint();
			} catch (Exception ex) { HandleException(ex); }
		}

		/// <summary>
		/// Disabling the box always stops drawing future locations; enabling it reapplies the
		/// checked state.
		/// </summary>
		private void drawFutureMeasurementLocationsCheckBox_EnabledChanged(object sender, EventArgs e) {
			try {
				if (drawFutureMeasurementLocationsCheckBox.Enabled) {
					drawFutureMeasurementLocationsCheckBox_CheckedChanged(drawFutureMeasurementLocationsCheckBox, EventArgs.Empty);
				} else {
					renderControl.DrawFutureMeasurements = false;
					renderControl.ForceRepaint();
				}
			} catch (Exception ex) { HandleException(ex); }
		}

		/// <summary>
		/// Drawing needs a live window handle and valid values in all three numeric boxes.
		/// </summary>
		private bool CanRender {
			get {
                if (!this.IsHandleCreated || this.IsDisposed) return false;
				return numericUpDownVmin.Value.HasValue && numericUpDownVmax.Value.HasValue && numericUpDownRootCollarDiameter.Value.HasValue;
			}
		}

        /// <summary>
        /// Compares the running version with the online one. A newer version is always offered; an
        /// older one only when the updater offers a downgrade. Returns false only when the dialog
        /// started an installer. checkInternet turns false when no update info, no changelog or no
        /// connection was available.
        /// </summary>
        private bool ShowUpdater(out bool checkInternet) {
			System.Version currentAppVersion = System.Version.Parse(VersionString);
            checkInternet = true;
			var integration = new UpdaterIntegration();
            string appDirPath = GetAppDirectory();
			var clientInfoDict = LatestAppInstaller.MetadataFileUrl.GetClientInfoDict(currentAppVersion, appDirPath);
			var updater = LatestAppInstaller.DownloadLatestInfo(LatestAppInstaller.MetadataFileUrl.GetRootDetector(clientInfoDict), clientInfoDict, integration, appDirPath);
			bool offerDowngrade = updater?.OfferDowngrade(currentAppVersion) ?? false;

			if (updater == null) checkInternet = false;
			else if (updater?.Version == currentAppVersion) FLog.Debug($"No new update found. (version: {currentAppVersion})");
			else if (updater?.Version > currentAppVersion || (updater?.Version < currentAppVersion && offerDowngrade)) {
				// If the changelog download fails, the update dialog still opens.
				if (!Changelog.TryDownloadFrom("https://files.vendor.example/rootdetector/changelog.csv", integration, out Changelog changelog)) checkInternet = false;
				var result = UpdaterForm.ShowUpdateDownloader(updater, Path.Combine(appDirPath, "download"), integration, changelog, currentAppVersion, appDirPath, this, false);
				switch (result) {
					case UpdateResult.FailedToConnect:
						checkInternet = false;
						break;
					case UpdateResult.Cancel:
						FLog.Debug("The user cancelled the update process.");
						break;
					case UpdateResult.StartedInstaller:
						FLog.Debug("A new installer was downloaded and started. Exiting...");
						return false;
					// Any update result not listed above throws.
					default:
						throw new NotImplementedException($"Unknown update result: {result}!");
				}
			}
			else FLog.Debug($"Update skipped (current version: {currentAppVersion}; online version: {updater?.Version}; offer downgrade: {offerDowngrade})");
			return true;
        }

		/// <summary>
		/// Creates an empty ini file in the app data folder if none exists. Any failure returns
		/// null, which the rest of the form treats as having no settings.
		/// </summary>
		private static IRootDetectorSettings LoadSettings() {
            try {
                string appSettingsDir = GetAppDirectory();
                string iniFilePath = Path.Combine(appSettingsDir, "rootdetector2.ini");
                if (!File.Exists(iniFilePath)) { // Ensure it exists
					Directory.CreateDirectory(appSettingsDir);
					File.WriteAllText(iniFilePath, string.Empty);
				}
				return new ConfigurationBuilder<IRootDetectorSettings>().UseIniFile(iniFilePath).Build();
			}
            catch (Exception ex) { FLog.Warn("Failed to read settings file!", ex); return null; }
        }

		/// <summary>
		/// Starts null; the constructor sets it through LoadCurrentLanguage before the controls are
		/// translated.
		/// </summary>
		private static CultureInfo _currentLanguage = null;
		/// <summary>
		/// Setting a different culture swaps the app's translations and, once the form exists,
		/// retranslates every control. Setting the same instance again does nothing, and null
		/// throws.
		/// </summary>
		internal static CultureInfo/*!*/ CurrentLanguage {
            get => _currentLanguage;
            private set {
                if (value == null) throw new ArgumentNullException(nameof(value));
                if (ReferenceEquals(_currentLanguage, value)) return;
                _currentLanguage = value;
                WinFormsUtils.Translations.SetAppTranslations(AllTranslations.GetDict(_currentLanguage, isForWinForms: true));
                Instance?.UpdateControlTexts();
            }
        }

		/// <summary>
		/// A saved language that parses wins, and an unknown code is ignored. Otherwise the OS
		/// culture is used, but only when no language has been set yet.
		/// </summary>
		private static void LoadCurrentLanguage(IRootDetectorSettings settings) {
			string langIsoCode = settings?.Language;
			CultureInfo language = null;
			if (!string.IsNullOrEmpty(langIsoCode)) {
				try { language = CultureInfo.GetCultureInfo(langIsoCode); } 
				catch { }
			}

			if (language != null) { 
                CurrentLanguage = language;
				return;
			}

            if (CurrentLanguage == null)
                CurrentLanguage = CultureInfo.CurrentCulture;
        }

		/// <summary>
		/// Each named control and menu item takes its translated text, and names without a
		/// translation keep their current text. The grids, title, map, chart and battery display
		/// are then refreshed in the new language.
		/// </summary>
		private void UpdateControlTexts() {
			this.ForAllControls((c) => {
				if (!string.IsNullOrEmpty(c.Name)) 
					c.Text = Translations.Get(c.Name) ?? c.Text;
				});

			this.menuStrip1.ForAllMenuItems(c => c.Text = Translations.Get(c.Name) ?? c.Text);
			connectionControl.UpdateTranslations();
			foreach (DataGridViewColumn column in dataGridViewMeasurements.Columns.Cast<DataGridViewColumn>())
				if (!string.IsNullOrEmpty(column.Name)) column.HeaderText = Translations.Get(column.Name) ?? column.HeaderText;
			SetFormTitle();
			renderControl.ForceRepaint();
			batteryControl.OnLanguageChanged();
			// The angle label reuses the translated header of the angle column.
			labelAngle.Text = angleColumn.HeaderText;
			UpdateRingsTable();
			UpdateMeasurementsTable();
			UpdateChart();
		}

		/// <summary>
		/// The selection handler is detached while refilling, so setting SelectedIndex does not
		/// change the language or the settings. With no close supported match, the first entry is
		/// selected.
		/// </summary>
		private void FillLanguageComboBox() {
			languagesComboBox.SuspendLayout();
			languagesComboBox.SelectedIndexChanged -= languagesComboBox_SelectedIndexChanged;
            try {
                var closestLanguage = AllTranslations.GetClosestSupportedLanguage(CurrentLanguage);
                int selectionIndex = Array.IndexOf(AllTranslations.SupportedLanguages, closestLanguage);
                
				languagesComboBox.Items.Clear();
				languagesComboBox.Items.AddRange(
                    AllTranslations.SupportedLanguages.Select(static l => GetLanguageDisplayName(l)).ToArray()
				);
				languagesComboBox.SelectedIndex = Math.Max(0, selectionIndex);
			} finally {
				languagesComboBox.ResumeLayout();
				languagesComboBox.SelectedIndexChanged += languagesComboBox_SelectedIndexChanged;
			}
		}
		
		private void languagesComboBox_SelectedIndexChanged(object sender, EventArgs e) { 
			try {
				CultureInfo[] languages = AllTranslations.SupportedLanguages;
				int selectedIndex = languagesComboBox.SelectedIndex; // Must capture this before beginning UI operation
				if (selectedIndex < 0 || languages.Length <= selectedIndex) return;

				var selected = languages[selectedIndex];
				CurrentLanguage = selected;
				
				// Stored by culture name, which LoadCurrentLanguage reads back at the next start.
				if (settings != null) settings.Language = selected.Name;
			} catch (Exception ex) { HandleException(ex); }
		}

		/// <summary>
		/// Uses the parent culture's native name, so a regional culture shows its language.
		/// Splitting on whitespace with a null separator and rejoining with single spaces
		/// title-cases only the first word.
		/// </summary>
		private static string GetLanguageDisplayName(CultureInfo/*!*/ language) {
			if (language == null) throw new ArgumentNullException(nameof(language));
			string nativeName = (language.Parent ?? language).NativeName; //get only the language part even if its a country
			string[] s = nativeName.Split((char[])null);
			s[0] = language.TextInfo.ToTitleCase(s[0]); //capitalize first letter
			return string.Join(" ", s);
		}

		/// <summary>
		/// Draws each entry centred, using the highlight text colour for the selected entry.
		/// </summary>
		private void languagesComboBox_DrawItem(object sender, DrawItemEventArgs e) {
			if (!(sender is ComboBox comboBox)) return;
			e.DrawBackground();
			if (e.Index < 0) return;

			using (var format = new StringFormat()) {
				format.LineAlignment = StringAlignment.Center;
				format.Alignment = StringAlignment.Center;
				using (var foreBrush = new SolidBrush(comboBox.ForeColor)) {
					System.Drawing.Brush brush = foreBrush;
					if ((e.State & DrawItemState.Selected) == DrawItemState.Selected) brush = SystemBrushes.HighlightText;
					e.Graphics.DrawString(comboBox.Items[e.Index].ToString(), comboBox.Font, brush, e.Bounds, format);
				}
			}
		}


		/// <param name="file">Supplied automatically.</param>
		/// <param name="member">Supplied automatically.</param>
		/// <param name="line">Supplied automatically.</param>
		internal static void HandleException(Exception/*!*/ exception, Action<RootDetector2ErrorReport> onReportCreated = null, [CallerFilePath] string file = "", [CallerMemberName] string member = "", [CallerLineNumber] int line = 0) {
			if (RenderControl.IsInDesigner) return; // The form designer often throws exceptions. This is not visible in VS, but prevents the Properties window from opening.

			// Logs with the caller's location, then opens the error report through Instance and
			// its settings. This relies on the constructor having set Instance first.
			FLog.Error("Unhandled exception!", exception, file, member, line);
			RootDetector2ErrorReport.BeginHandleUsingErrorReportForm(Instance, Instance.settings, exception, onReportCreated, file, member, line);
		}

		/// <summary>
		/// Only MainForm and AddOrModifyRingForm have stored rects; other windows are ignored.
		/// </summary>
		internal static void SaveWindowRect(Form window, IRootDetectorSettings settings) {
			if (window == null || settings == null) return;
			var rect = WindowRect.From(window);
			if (window is MainForm) {
				settings.MainWindowRect = ToString(rect);
			} else if (window is AddOrModifyRingForm) {
				settings.RingWindowRect = ToString(rect);
			}
		}

		internal static void LoadWindowRect(Form window, IRootDetectorSettings settings, bool beforeFormLoad) {
			if (window == null || settings == null) return;
			
			string str = null;
			if (window is MainForm) {
				str = settings.MainWindowRect;
			} else if (window is AddOrModifyRingForm) {
				str = settings.RingWindowRect;
			}

			if (!TryParseWindowRect(str, out WindowRect rect)) return;
			if (beforeFormLoad) rect.ApplyToBeforeFormLoad(window);
			else rect.ApplyTo(window);
		}

		/// Example: "true,12,45,678,910"
		private static string ToString(WindowRect rect) {
			// Written with invariant culture, so TryParseWindowRect can read it back in any
			// language.
			if (rect == null) return string.Empty;
			return FormattableString.Invariant($"{rect.IsMaximized},{rect.Location.X},{rect.Location.Y},{rect.Size.Width},{rect.Size.Height}");
		}
		
        internal static bool TryParseInt(string str, out int value) => int.TryParse(str, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);

		/// <summary>
		/// Needs exactly five comma-separated parts: a bool followed by four invariant integers,
		/// such as "false,100,50,988,621". Anything else returns false and leaves rect null.
		/// </summary>
		private static bool TryParseWindowRect(string str, out WindowRect rect) {
			rect = null;
			try {
				if (string.IsNullOrEmpty(str)) return false;
				string[] strs = str.Split(',');
				if (strs.Length != 5) return false;
				bool isMaximized;
				int x, y, w, h;
				if (bool.TryParse(strs[0], out isMaximized) && TryParseInt(strs[1], out x) && TryParseInt(strs[2], out y) && TryParseInt(strs[3], out w) && TryParseInt(strs[4], out h)) {
					rect = new WindowRect(isMaximized, new Point(x, y), new Size(w, h));
					return true;
				}
			}
			catch (Exception ex) { FLog.Warn("Failed to parse WindowRect!", ex); }
				return false;
		}

		/// <summary>
		/// Rebuilding both grids also recomputes their column widths for the new size.
		/// </summary>
		private void MainForm_SizeChanged(object sender, EventArgs e) {
			try {
				UpdateRingsTable();
				UpdateMeasurementsTable();
			}
			catch (Exception ex) { HandleException(ex); }
		}

		private void showManualToolStripMenuItem_Click(object sender, EventArgs e) {
			try {
				string assemblyDir = Path.GetDirectoryName(typeof(MainForm).Assembly.Location); // Must use getter!
				string manualFilePath = Path.Combine(assemblyDir, "rootdetector_manual.pdf");
				// Errors are logged and shown in a plain message box instead of going to the error
				// report.
				using (Process.Start(manualFilePath)) { }
			} catch (Exception ex) { 
				FLog.Error("Failed to show manual!", ex);
				try {
					MessageBox.Show(this, "Unable to open manual." + Environment.NewLine + Environment.NewLine + ex.GetType().Name + ": " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
				} catch {}
			}
		}

		/// <summary>
		/// The message is treated as a project path. It is ignored if the form has no window handle
		/// yet or the file does not exist.
		/// </summary>
		private void InterProcessReceiver_MessageReceived(string message) {
			string projectFilePath = message;
			try {
				if (!this.IsHandleCreated || this.IsDisposed) return;
				if (!File.Exists(message)) return;
				OfferProjectSaveIfModified(out bool cancel);
				if (cancel) return;
				openMeasurements(projectFilePath);
			}
			catch (Exception ex) {
				if (!string.IsNullOrEmpty(projectFilePath)) ex.Data.SafeAdd("ProjectPathThatFailedToOpen", projectFilePath);
				HandleException(ex, onReportCreated: report => report.TryAddFileToZipRoot(projectFilePath));
			}
		}

		/// <summary>
		/// Suggests the project's name with .xlsx in the project's folder. Non-IO failures are
		/// rethrown to HandleException, while IO failures show their message.
		/// </summary>
		private void excelExportToolStripMenuItem_Click(object sender, EventArgs e) {
			try {
				if (currentProject == null) return;
				using (var dialog = new SaveFileDialog()) {
					dialog.Title  = Translations.Get("excelExportToolStripMenuItem");
					dialog.Filter = "Excel (*.xlsx)|*.xlsx";

					if (string.IsNullOrEmpty(currentProjectFilePath)) {
						dialog.FileName = Translations.Get("unnamedProjectName");
					} else {
						dialog.InitialDirectory = Path.GetDirectoryName(currentProjectFilePath);
                        dialog.FileName = Path.Combine(Path.GetDirectoryName(currentProjectFilePath), Path.GetFileNameWithoutExtension(currentProjectFilePath) + ".xlsx");
					}

					if (dialog.ShowDialog() != DialogResult.OK) return;

					Exception exception = null;
					bool success = currentProject.TryExportExcelTo(dialog.FileName, out exception, out bool isIoRelatedError);
					if (!success && exception != null) {
						if (!isIoRelatedError) throw new IOException("Failed to save project file!", exception);
						string title = Translations.Get("error");
						string capitalizedTitle = CurrentLanguage.TextInfo.ToTitleCase(title);
						
						this.TryBeginInvokeIfRequired(() => MessageBox.Show(this, exception?.Message, capitalizedTitle, MessageBoxButtons.OK, MessageBoxIcon.Hand));
						FLog.Warn("Project save failed with OS error!", exception);
						return;
					}
				}
			}
			catch (Exception ex) { HandleException(ex); }
		}

		/// <summary>
		/// The chart is created in code at load time. Mouse interaction is turned off so the view
		/// stays fixed, and the export button sits on top of the plot.
		/// </summary>
		private void InitializeScottPlot() {
			formsPlot = new FormsPlot();
			formsPlot.Dock = DockStyle.Fill;
			formsPlot.Interaction.IsEnabled = false;
			formsPlot.UserInputProcessor.IsEnabled = false;
			tabPageVelocityChart.Controls.Add(formsPlot);

			exportChartButton = RenderControl.CreateExportImageButton(tabPageVelocityChart);
			exportChartButton.BackColor = Color.WhiteSmoke;
			exportChartButton.Click += ExportChartButton_Click;
			tabPageVelocityChart.Controls.Add(exportChartButton);
		}

		private void ExportChartButton_Click(object sender, EventArgs e) {
			try {
				var projectFilePath = currentProjectFilePath;
				if (!RenderControl.ShowExportImageDialogs(formsPlot, projectFilePath, out string outputFilePath, out var size, out int dpi)) return;
				SaveChart(outputFilePath, size, dpi);
			} catch (Exception ex) { HandleException(ex); }
		}

		/// <summary>
		/// Redraws only while the chart tab is showing, and switching to that tab triggers a
		/// redraw. Without a project, a ring or any measurements, the plot and the export button
		/// are hidden.
		/// </summary>
		private void UpdateChart() {
			if (IsDisposed || !IsHandleCreated) return;
			if (formsPlot == null) return;

			if (tabControl.SelectedTab != tabPageVelocityChart) return; // Update when user switches to this tab!

			formsPlot.Plot.Clear();

            var project = currentProject;
			var ring = CurrentRing;
            if (project == null || ring == null || ring.Measurements.Count == 0) {
				formsPlot.Visible = false;
				exportChartButton.Visible = false;
				return;
			}

			DrawChart(formsPlot.Plot, formsPlot.ClientSize, project, ring, CurrentMeasurement, dpi: 96);
			
			formsPlot.Visible = true;
			exportChartButton.Visible = true;
			formsPlot.Refresh();
			
			if (exportChartButton.Visible) {
				formsPlot.SendToBack();
				exportChartButton.BringToFront();
			}
		}

		/// <summary>
		/// Draws a polar chart of the top velocity per angle. It shows spokes at the measured
		/// angles, a filled polygon through the velocities, a red marker for the selected
		/// measurement, and a second axis on top carrying the labelled speed circles. Angles are
		/// negated and the axes rotated by 90° on both axes alike.
		/// </summary>
		private static void DrawChart(Plot plot, Size clientSize, Project/*!*/ project, Ring/*!*/ ring, Measurement selectedMeasurement, int dpi) {
			plot.Clear();

			GetChartData(project, ring, out var dataPoints, out var singleStepAngle); // Velocity, angle

			var velocities   = dataPoints.Select(t => t.velocity.MetersPerSecond).ToArray();
			var angles       = dataPoints.Select(t => ScottPlot.Angle.FromDegrees(-t.angle.Degrees)).ToArray();
			var angleLabels  = dataPoints.Select(t => ToString(t.angle.Degrees, 0) + "°").ToArray();

			var polarAxis = plot.Add.PolarAxis(1);
			polarAxis.Rotation = ScottPlot.Angle.FromDegrees(90);

			double measurementMaxVelocityMps = velocities.Max();
			// Picks the smallest entry of VelocitySteps that needs at most 10 circles to reach the
			// top velocity. Example: a top speed of 1730 m/s needs 18 circles at 100 but 9 at 200,
			// so 200 is chosen and circles run from 200 to 1800.
			double velocityStepMps = VelocitySteps.Select(vs => 
				((int/*!*/)Math.Ceiling(measurementMaxVelocityMps / vs), vs)
			).Where(e => e.Item1 <= 10).OrderByDescending(e => e.Item1).Select(e => (double?)e.Item2).FirstOrDefault() 
			?? VelocitySteps.Last();

			int velocityStepCount = (int/*!*/)Math.Ceiling(measurementMaxVelocityMps / velocityStepMps);
			double canvasMaxVelocityMps = velocityStepCount * velocityStepMps;

			double[] velocityLabelsMps = Enumerable.Range(start: 1, count: velocityStepCount).Select(i => i*velocityStepMps).ToArray();
			String[]   velocityLabels  = velocityLabelsMps.Select(v => ToString(v, 0) + " [m/s]").ToArray();
			
			polarAxis.SetSpokes(angles, length: canvasMaxVelocityMps, labels: angleLabels);
			polarAxis.Spokes.ForEach(s => {
				s.LineColor = s.LineColor.WithAlpha(95);
				s.LineWidth = (float/*!*/)RenderControl.GetSize(1, 0.002, clientSize);
				s.LabelStyle.FontSize = (float/*!*/)RenderControl.GetSize(12, 0.027, clientSize);
			});

			var polygonVertices = new List<(Speed velocity, Angle angle)>(dataPoints);
			// Walks every edge, including the closing one through i % Count. Where neighbouring
			// angles are more than about two steps apart, a zero-velocity vertex is inserted so
			// the outline drops to the centre over the gap, and the extra i++ skips that inserted
			// point.
			for (int i = 1; i <= polygonVertices.Count; i++) {
				var current = polygonVertices[i % polygonVertices.Count];
				var prev = polygonVertices[(i-1) % polygonVertices.Count];
				var angleDiff = Ring.NormalizeAngle(current.Item2 - prev.Item2);
				if (angleDiff > 2.01 * singleStepAngle) {
					polygonVertices.Insert(i, (Speed.Zero, Angle.Zero));
					i++;
				}
			}

			var polygonPts = polygonVertices.Select(t => polarAxis.GetCoordinates(radius: t.velocity.MetersPerSecond, degrees: -t.angle.Degrees)).ToArray();
			var polygon = plot.Add.Polygon(polygonPts);
			polygon.LineColor = Colors.Blue    .WithAlpha(96);
			polygon.FillColor = Colors.LightBlue.WithAlpha(128);
			polygon.LineWidth = (float/*!*/)RenderControl.GetSize(2, 0.004, clientSize);

			// Mark selected measurement (do this before polarAxis2 so velocity circle labels are rendered on top of this marker!)
			if (selectedMeasurement != null) {
				Angle angle = selectedMeasurement.AngleOverride ?? ring.GetAngle(selectedMeasurement.NumSteps);
				Speed velocity = project.GetVelocity(ring.Radius, selectedMeasurement.RawTimesUs);
				var pt = polarAxis.GetCoordinates(radius: velocity.MetersPerSecond, degrees: -angle.Degrees);
				plot.Add.Marker(pt, MarkerShape.FilledCircle, size: 10, color: Colors.Red);
			}
			var polarAxis2 = plot.Add.PolarAxis(1);
			polarAxis2.Rotation = ScottPlot.Angle.FromDegrees(90);
			polarAxis2.SetCircles(positions: velocityLabelsMps, velocityLabels);
            polarAxis2.Circles.ForEach(c => {
				c.LabelStyle.Bold      = true;
				c.LabelStyle.FontSize  = (float/*!*/)RenderControl.GetSize(12, 0.027, clientSize);
				c.LineColor            = c.LineColor.WithAlpha(95);
            });
			// This axis draws the same spokes as transparent, so only its circles and labels are
			// visible.
			polarAxis2.SetSpokes(angles, length: canvasMaxVelocityMps, labels: angleLabels);
			polarAxis2.Spokes.ForEach(s => { 
				s.LabelStyle.ForeColor = Colors.Transparent;
				s.LineColor            = Colors.Transparent;
			});
			plot.MoveToFront(polarAxis2);
			
			plot.Title($"{Translations.Get("tabPageVelocityChart")}: r={ToString(ring.Radius.Meters, 2)} [m]", (float/*!*/)RenderControl.GetSize(12, 0.035, clientSize));
			plot.FigureBackground.Color = Colors.White;
			plot.Axes.AutoScaleExpand();
			plot.Axes.AutoScale();
		}

		/// <summary>
		/// Groups measurements by normalized angle and keeps the fastest one in each group, sorted
		/// by angle. Ring angles are rounded to 4 decimals; overridden angles are rounded to whole
		/// degrees.
		/// </summary>
		private static void GetChartData(Project/*!*/ project, Ring/*!*/ ring, out (Speed velocity, Angle angle)[] dataPoints, out Angle/*!*/ singleStepAngle) {
			// For each angle, get max velocity
			var velsAndAngles = ring.Measurements.Select(m => {
				var vel = project.GetVelocity(ring.Radius, m.RawTimesUs);
				return (vel, m.AngleOverride ?? ring.GetAngle(m.NumSteps));
			}).ToArray();

			if (!ring.HasAngleOverride) {
				dataPoints = velsAndAngles
					.GroupBy(t => Math.Round(Ring.NormalizeAngleDeg(t.Item2.Degrees), 4))
					.Select(group => GetMaxVelocityAndAngle(group))
					.OrderBy(t => t.Item2.Degrees)
					.ToArray();

				singleStepAngle = ring.SingleStepAngle; // Exact same value as in RenderControl
			} else {
				// Multiple measurements per location (because angle overridden): take the max velocity, not the average, because otherwise it looks like a circle when there are 360 needle turns of one measurement taken
				dataPoints = velsAndAngles
					.GroupBy(t => Math.Round(Ring.NormalizeAngleDeg(t.Item2.Degrees)))
					.Select(group => GetMaxVelocityAndAngle(group))
					.OrderBy(t => t.Item2.Degrees)
					.ToArray();

				if (dataPoints.Length < 2) {
					// With fewer than two points, a full turn is used as the step, so the polygon
					// never gets gap vertices.
					singleStepAngle = Angle.FromDegrees(360);
				} else {
                    // We need to re-calculate the single step - the best we can do is take the median of the angles around the current ring
					double[] stepAngles = dataPoints.Select(t => t.angle).Zip(dataPoints.Skip(1).Select(t => t.angle), (a, b) => (a, b)).Select(t => Ring.NormalizeAngleDeg(t.b.Degrees - t.a.Degrees)).OrderBy(a => a).ToArray();
					int m = stepAngles.Length / 2;
					bool isOdd = stepAngles.Length % 2 != 0;
					singleStepAngle = Angle.FromDegrees(isOdd ? (stepAngles[m]) : (stepAngles[m] + stepAngles[m-1])/2);
				}
			}
		}

		/// <summary>
		/// On equal velocities, the first item in the group is kept.
		/// </summary>
		private static (Speed, Angle) GetMaxVelocityAndAngle(IGrouping<double, (Speed, Angle)> group) {
			if (group == null || !group.Any()) throw new /*Dev*/ArgumentException("Group null or empty!");
			var max = group.First();
			foreach (var t in group.Skip(1)) if (t.Item1 > max.Item1) max = t;
			return max;
		}

		private void tabPageChart_SizeChanged(object sender, EventArgs e) {
			try {
				UpdateChart(); // Size change?
			}
			catch (Exception ex) { HandleException(ex); }
		}

		private void tabControl_SelectedIndexChanged(object sender, EventArgs e) {
			try {
				if (tabControl.SelectedTab == tabPageVelocityChart) UpdateChart();
			} catch (Exception ex) { HandleException(ex); }
		}

		/// <summary>
		/// Draws into a separate Plot at the requested size, without the selection marker. The
		/// image goes through BMP bytes into a Bitmap so its DPI can be set before saving as PNG.
		/// </summary>
		private void SaveChart(string filePath, Size imageSize, int imageDpi) {
			using (var plot = new Plot()) {
				DrawChart(plot, imageSize, currentProject, CurrentRing, selectedMeasurement: null, imageDpi);
				using (var image = plot.GetImage(imageSize.Width, imageSize.Height))
				using (var ms = new MemoryStream(image.GetImageBytes(ImageFormat.Bmp, 100)))
				using (var bmp = new Bitmap(ms)) {
					bmp.SetResolution(imageDpi, imageDpi);
                    bmp.Save(filePath, System.Drawing.Imaging.ImageFormat.Png);
				}
			}
		}

		/// <summary>
		/// The recent entries are rebuilt each time the menu opens, so the list is always current.
		/// </summary>
		private void fileToolStripMenuItem_DropDownOpening(object sender, EventArgs e) {
			try {
				RecentProjects.Update(ref recentProjectFilePaths);

				menuStrip1.SuspendLayout();
				try {
					RemoveRecentProjectsFromMenu();
					AddRecentProjectsToMenu();
				} finally { menuStrip1.ResumeLayout(); }
			} catch (Exception ex) { HandleException(ex); }
		}

		/// <summary>
		/// Anything that is not one of the eight fixed items counts as a recent entry or its
		/// separator and is removed.
		/// </summary>
		private void RemoveRecentProjectsFromMenu() {
			var recentMenuItems = fileToolStripMenuItem.DropDownItems.Cast<ToolStripItem>().Where(i => 
				i != newProjectToolStripMenuItem && i != openToolStripMenuItem && i != saveToolStripMenuItem && i != saveAsToolStripMenuItem 
				&& i != aboveExcelExportToolStripSeparator && i != excelExportToolStripMenuItem && i != aboveExitToolStripSeparator && i != exitToolStripMenuItem
			).ToList();
			recentMenuItems.ForEach(i => fileToolStripMenuItem.DropDownItems.Remove(i));
		}

		/// <summary>
		/// Inserted above the Exit separator after their own separator, numbered from 1, in list
		/// order.
		/// </summary>
		private void AddRecentProjectsToMenu() {
			if ((recentProjectFilePaths?.Length ?? 0) == 0) return;

			int insertionIndex = fileToolStripMenuItem.DropDownItems.IndexOf(aboveExitToolStripSeparator);
			fileToolStripMenuItem.DropDownItems.Insert(insertionIndex, new ToolStripSeparator());
			insertionIndex++;

			for (int i = 0; i < recentProjectFilePaths.Length; i++) 
				fileToolStripMenuItem.DropDownItems.Insert(insertionIndex+i, CreateRecentMenuItem(i, recentProjectFilePaths[i]));
		}

		private ToolStripItem/*!*/ CreateRecentMenuItem(int index, string/*!*/ projectFilePath) {
			var item = new ToolStripMenuItem();
			item.Tag = projectFilePath;
			// Shows only the file name; the full path goes into Tag for the click handler.
			// Example: "1: site.rdm".
			item.Text = FormattableString.Invariant($"{index+1}: {Path.GetFileName(projectFilePath)}");
			item.Name = FormattableString.Invariant($"recentProjectMenuItem{index+1}");
			item.Click += RecentMenuDropDownItem_Click;
			return item;
		}

		private void RecentMenuDropDownItem_Click(object sender, EventArgs e) {
			try {
				var item = (ToolStripMenuItem)sender;
				string projectFilePath = (string)item.Tag;
				OfferProjectSaveIfModified(out bool cancel);
				if (cancel) return;
				openMeasurements(projectFilePath);
			}
			catch (Exception ex) { HandleException(ex); }
		}

		internal float GetCurrentDpi_CallFromUI() { using (var g = this.CreateGraphics()) return g.DpiX; }
		/// <summary>
		/// Scale relative to 96 dpi. Example: 144 dpi gives 1.5.
		/// </summary>
		internal static double GetDpiScaleFactor(float currentDpi) => currentDpi / 96;

		/// <summary>
		/// Candidate spacings in m/s for the chart's speed circles, smallest first. The last one is
		/// used when every candidate would need more than 10 circles.
		/// </summary>
		private static readonly double[] /*!*/ VelocitySteps = new[] { 50d, 100d, 200d, 500d, 1e3, 2e3, 5e3, 1e4, 2e4 };
	}
}

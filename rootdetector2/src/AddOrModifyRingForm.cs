/*
 * A small dialog that asks for a ring's radius in metres, base angle in degrees and step in
 * centimetres, with OK and Cancel. The caller sets Project, RootCollarDiameterM and, when editing,
 * RingToModify before showing it. After OK it calls CreateRing for a new ring or UpdateRing to
 * write the values back into the ring it passed. OnLoad seeds a new ring's angle and step from the
 * project's last ring and restores the window rectangle that OnFormClosing saves.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using rootdetector2.Model;
using UnitsNet;

namespace rootdetector2
{
    /// <summary>
    /// Asks for a ring's radius, base angle and step: a new ring (<see cref="CreateRing"/>),
    /// or changes to <see cref="RingToModify"/> (<see cref="UpdateRing"/>).
    /// </summary>
    public class AddOrModifyRingForm : Form
    {
        /// <summary>
        /// Its validator rejects radii that lie inside the root collar.
        /// </summary>
        private readonly ZennorioNumericUpDown radiusInput;
        private readonly ZennorioNumericUpDown baseAngleInput;
        private readonly ZennorioNumericUpDown stepInput;
        private readonly Button okButton;
        /// <summary>
        /// Backing field of RingToModify; it stays null while a new ring is being added.
        /// </summary>
        private Ring ringToModify;

        public AddOrModifyRingForm()
        {
            Text = Translations.Get("buttonAddRing");
            FormBorderStyle = FormBorderStyle.SizableToolWindow;
            ShowInTaskbar = false;
            ClientSize = new Size(250, 130);
            // MinimumSize bounds the outer size, borders and title bar included, so it is larger
            // than the client size.
            MinimumSize = new Size(220, 160);

            // The rows sit at tops 10, 40 and 70, 30 pixels apart; the radius allows three
            // decimals, and the angle and step allow one.
            radiusInput = AddRow("labelRadius", 10, maxDecimalPlaces: 3, increment: 0.1m);
            radiusInput.Minimum = 0.01m;
            // The lambda reads RootCollarDiameterM at each check, so a diameter set after
            // construction still applies; null counts as 0. Example: with a diameter of 0.5 the
            // radius must exceed 0.25.
            radiusInput.ValueValidator = radius => IsValidRadiusForRootCollarDiameter((double)radius, (double)RootCollarDiameterM.GetValueOrDefault());
            baseAngleInput = AddRow("labelBaseAngle", 40, maxDecimalPlaces: 1, increment: 1);
            // Angles go up to 359.9, one step of the single decimal below a full turn.
            baseAngleInput.Maximum = 359.9m;
            baseAngleInput.Value = 0;
            stepInput = AddRow("labelStep", 70, maxDecimalPlaces: 1, increment: 1);
            // The step is in centimetres and at least 0.1; it starts at 10 unless OnLoad or
            // RingToModify replaces it.
            stepInput.Minimum = 0.1m;
            stepInput.Value = 10;

            okButton = new Button { Text = "OK", DialogResult = DialogResult.OK, Size = new Size(75, 23), Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
            var cancelButton = new Button { Text = Translations.Get("buttonCancel") ?? "Cancel", DialogResult = DialogResult.Cancel, Size = new Size(75, 23), Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
            // The 75-pixel buttons are placed from the client width: 250 − 162 = 88 and 250 − 82 =
            // 168, which leaves a 5-pixel gap. Their bottom-right anchors keep them in the corner
            // while the window is resized.
            okButton.Location = new Point(ClientSize.Width - 162, ClientSize.Height - 30);
            cancelButton.Location = new Point(ClientSize.Width - 82, ClientSize.Height - 30);
            Controls.AddRange(new Control[] { okButton, cancelButton });
            AcceptButton = okButton;
            CancelButton = cancelButton;
            // ValueChanged handlers may run before okButton exists, so UpdateOkButton skips a null
            // button and is run once here for the initial state.
            UpdateOkButton();
        }

        /// <summary>The project the ring belongs to (a new ring starts with the base angle and step of its last ring).</summary>
        public Project Project { get; set; }

        /// <summary>The root collar diameter typed in the main window; the ring must lie outside the root collar.</summary>
        public decimal? RootCollarDiameterM { get; set; }

        /// <summary>Null: a new ring is asked for.</summary>
        public Ring RingToModify
        {
            get => ringToModify;
            set
            {
                // Assigning null keeps the current title and values; any other ring switches to
                // the edit title and loads its values into the inputs.
                ringToModify = value;
                if (value == null)
                    return;

                Text = Translations.Get("buttonEditRing");
                radiusInput.Value = (decimal)value.Radius.Meters;
                baseAngleInput.Value = (decimal)value.BaseAngle.Degrees;
                // The step is stored as a Length but shown in centimetres, matching CreateRing and
                // UpdateRing.
                stepInput.Value = (decimal)value.Step.Centimeters;
            }
        }

        /// <summary>
        /// The comparison is strict: with a 0.5 m diameter, a radius of 0.25 fails and 0.26 passes.
        /// </summary>
        public static bool IsValidRadiusForRootCollarDiameter(double radiusM, double rootCollarDiameterM) => radiusM > rootCollarDiameterM / 2;

        public Ring CreateRing()
        {
            // Nullable.Value throws when an input is empty, so call this only after OK, which is
            // enabled only while all three inputs hold values.
            return new Ring(Length.FromMeters((double)radiusInput.Value.Value), Angle.FromDegrees((double)baseAngleInput.Value.Value), Length.FromCentimeters((double)stepInput.Value.Value));
        }

        public void UpdateRing()
        {
            // Changes the passed ring in place and needs RingToModify to be set.
            RingToModify.Radius = Length.FromMeters((double)radiusInput.Value.Value);
            RingToModify.BaseAngle = Angle.FromDegrees((double)baseAngleInput.Value.Value);
            RingToModify.Step = Length.FromCentimeters((double)stepInput.Value.Value);
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Project may be null, and then no seeding happens; the radius is never seeded.
            var lastRing = Project?.Rings.LastOrDefault();
            if (RingToModify == null && lastRing != null)
            {
                baseAngleInput.Value = (decimal)lastRing.BaseAngle.Degrees;
                stepInput.Value = (decimal)lastRing.Step.Centimeters;
            }

            // Runs the radius validation once the caller's properties are in place, since the
            // validator reads RootCollarDiameterM.
            radiusInput.ValidateCurrentText();
            MainForm.LoadWindowRect(this, MainForm.Instance?.settings, beforeFormLoad: false);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Saves the rectangle on every close, Cancel included.
            MainForm.SaveWindowRect(this, MainForm.Instance?.settings);
            base.OnFormClosing(e);
        }

        private ZennorioNumericUpDown AddRow(string labelKey, int top, int maxDecimalPlaces, decimal increment)
        {
            // The label fills x 10 to 128 and the input runs from x 130 to 10 pixels from the
            // right edge: 250 − 140 = 110 pixels wide.
            var input = new ZennorioNumericUpDown
            {
                Location = new Point(130, top),
                Size = new Size(ClientSize.Width - 140, 20),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                MaxDecimalPlaces = maxDecimalPlaces,
                DefaultDecimalPlaces = 0,
                Increment = increment,
                Maximum = 100000,
            };
            input.ValueChanged += (sender, oldValue, newValue) => UpdateOkButton();
            // Line breaks in the translation become spaces so the label stays on one line; top + 3
            // aligns it with the input's text.
            Controls.Add(new Label { Text = Translations.Get(labelKey)?.Replace("\r\n", " "), Location = new Point(10, top + 3), Size = new Size(118, 20) });
            Controls.Add(input);
            return input;
        }

        private void UpdateOkButton()
        {
            // Guards the calls that come from ValueChanged during construction, before okButton
            // exists.
            if (okButton != null)
                okButton.Enabled = radiusInput.Value.HasValue && baseAngleInput.Value.HasValue && stepInput.Value.HasValue;
        }
    }
}

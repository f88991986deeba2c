/*
 * A dialog that shows a measurement's step count as read-only text, and its angle and raw times,
 * one per line, as editable fields. The caller sets Ring and InputMeasurement before showing it;
 * OnLoad fills the inputs from them. When OK closes the window, OnFormClosing builds
 * OutputMeasurement, which the caller then reads. OK is enabled while the angle has a value and
 * every time line parses as a positive integer.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using rootdetector2.Model;
using UnitsNet;

namespace rootdetector2
{
    /// <summary>
    /// Shows a measurement's steps, angle and times; the angle and the times can be changed.
    /// </summary>
    public class EditMeasurementForm : Form
    {
        private readonly Label stepsLabel;
        private readonly ZennorioNumericUpDown angleInput;
        private readonly TextBox timesTextBox;
        private readonly Button okButton;

        public EditMeasurementForm()
        {
            Text = Translations.Get("EditMeasurementForm") ?? "Measurement";
            FormBorderStyle = FormBorderStyle.SizableToolWindow;
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            ClientSize = new Size(250, 260);
            MinimumSize = new Size(220, 220);

            Controls.Add(new Label { Text = Translations.Get("labelN") ?? "N", Location = new Point(10, 13), AutoSize = true });
            stepsLabel = new Label { Location = new Point(130, 13), AutoSize = true };
            Controls.Add(new Label { Text = Translations.Get("angleColumn") ?? "angle", Location = new Point(10, 43), AutoSize = true });
            angleInput = new ZennorioNumericUpDown { Location = new Point(130, 40), Size = new Size(110, 20), MaxDecimalPlaces = 1, Maximum = 359.9m };
            Controls.Add(new Label { Text = Translations.Get("timeColumn") ?? "time [µs]", Location = new Point(10, 73), AutoSize = true });
            timesTextBox = new TextBox
            {
                Location = new Point(130, 70), Size = new Size(110, 150), Multiline = true, ScrollBars = ScrollBars.Vertical,
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
            };
            okButton = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(88, 230), Size = new Size(75, 23), Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
            var cancelButton = new Button { Text = Translations.Get("buttonCancel") ?? "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(168, 230), Size = new Size(75, 23), Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
            Controls.AddRange(new Control[] { stepsLabel, angleInput, timesTextBox, okButton, cancelButton });
            AcceptButton = null; // Enter adds a line to the times
            CancelButton = cancelButton;

            // The first button state comes when OnLoad fills the inputs and raises these events.
            angleInput.ValueChanged += (sender, oldValue, newValue) => UpdateOkButton();
            timesTextBox.TextChanged += (sender, e) => UpdateOkButton();
        }

        public Project Project { get; set; }

        public Ring Ring { get; set; }

        public Measurement InputMeasurement { get; set; }

        /// <summary>
        /// A new measurement with the edits (one instance, made when OK closes the window); the angle is an
        /// override only if it differs from the angle of the steps.
        /// </summary>
        public Measurement OutputMeasurement { get; private set; }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            base.OnFormClosing(e);
            // Cancel or any other close leaves OutputMeasurement null.
            if (DialogResult != DialogResult.OK)
                return;

            // The step count is kept from the input; the times are parsed again from the text box.
            var output = new Measurement(num: InputMeasurement.NumSteps, rawTimesUs: ParseTimes());
            double angleDeg = (double)angleInput.Value.Value;
            // The tolerance of 0.05° is half the input's 0.1 resolution. Example: a step angle of
            // 12.34 is shown as 12.3, and the difference of 0.04 counts as the step angle.
            bool isStepAngle = Math.Abs(Ring.GetAngle(InputMeasurement.NumSteps).Degrees - angleDeg) < 0.05;
            // The override is dropped only when the angle matches the step angle and the input had
            // none. An existing override is kept even when it equals the step angle.
            output.AngleOverride = isStepAngle && InputMeasurement.AngleOverride == null ? (Angle?)null : Angle.FromDegrees(angleDeg);
            OutputMeasurement = output;
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            stepsLabel.Text = InputMeasurement.NumSteps.ToString(CultureInfo.InvariantCulture);
            // Rounds to one decimal to fit the input's MaxDecimalPlaces.
            angleInput.Value = (decimal)Math.Round((InputMeasurement.AngleOverride ?? Ring.GetAngle(InputMeasurement.NumSteps)).Degrees, 1);
            // Invariant formatting matches the invariant parsing in ParseTimes.
            timesTextBox.Text = string.Join(Environment.NewLine, InputMeasurement.RawTimesUs.Select(t => t.ToString(CultureInfo.InvariantCulture)));
        }

        private int[] ParseTimes()
        {
            // Splitting on both CR and LF with RemoveEmptyEntries drops the empty piece between \r
            // and \n; blank lines and whitespace-only lines are removed too.
            var lines = timesTextBox.Text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(l => l.Trim()).Where(l => l.Length > 0).ToArray();
            // NumberStyles.None accepts digits only, with no sign, spaces or separators; a line
            // that fails becomes −1.
            var times = lines.Select(l => int.TryParse(l, NumberStyles.None, CultureInfo.InvariantCulture, out int t) ? t : -1).ToArray();
            // Any zero, negative or unparsable line empties the whole result, as does empty text,
            // and OK is then disabled.
            return times.Any(t => t <= 0) ? new int[0] : times;
        }

        private void UpdateOkButton()
        {
            okButton.Enabled = angleInput.Value.HasValue && ParseTimes().Length > 0;
        }
    }
}

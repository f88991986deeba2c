/*
 * A text box with two arrow buttons, where each text change is parsed and checked into an
 * immutable ValueSnapshot holding the parsed number and the checks it passed. The current snapshot
 * is the control's only value state: Value reads it, the background colour follows it, and
 * ValueChanged carries the old and new snapshot whenever the value or the set of passed checks
 * changes. Setting Value or stepping formats a number and writes it through SetText, which
 * suppresses the TextChanged path and validates once itself. The validator runs last, only for a
 * number that passed parsing, range and decimals.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace rootdetector2
{
    /// <summary>
    /// A number input whose <see cref="Value"/> is null while its text is not a valid number: empty, unparsable,
    /// out of range, with too many decimals, or rejected by <see cref="ValueValidator"/>. An invalid text is shown
    /// on a red background. The arrows, the Up/Down keys and the mouse wheel step the value by <see cref="Increment"/>.
    /// </summary>
    public class ZennorioNumericUpDown : UserControl
    {
        [Flags]
        public enum ValidationSuccess
        {
            None = 0,
            /// <summary>The text is a number (see <see cref="ValueSnapshot.ParsedNumber"/>).</summary>
            ParseOk = 1,
            InRange = 2,
            DecimalPlacesOk = 4,
            /// <summary>Parsed, in range and with few enough decimals (the validator is not part of it).</summary>
            Ok = ParseOk | InRange | DecimalPlacesOk,
            /// <summary>
            /// Set only when Ok already holds and the validator accepts the number or is missing.
            /// </summary>
            ValidatorOk = 8,
        }

        public sealed class ValueSnapshot
        {
            internal ValueSnapshot(decimal? parsedNumber, ValidationSuccess validationSuccess)
            {
                ParsedNumber = parsedNumber;
                ValidationSuccess = validationSuccess;
            }

            public decimal? ParsedNumber { get; }

            public ValidationSuccess ValidationSuccess { get; }

            /// <summary>
            /// HasFlag with a combined mask needs every bit: Ok's three plus ValidatorOk. Example:
            /// ParseOk, InRange and DecimalPlacesOk without ValidatorOk give null.
            /// </summary>
            public decimal? Value =>
                ValidationSuccess.HasFlag(ValidationSuccess.Ok | ValidationSuccess.ValidatorOk) ? ParsedNumber : null;
        }

        public delegate void ValueChangedEventHandler(ZennorioNumericUpDown sender, ValueSnapshot oldValue, ValueSnapshot newValue);

        private static readonly Color InvalidBackColor = Color.MistyRose;

        private readonly TextBox textBox;
        private readonly ArrowButton upButton;
        private readonly ArrowButton downButton;
        /// <summary>
        /// Starts with nothing parsed, so Value is null and the box red until a valid text is set.
        /// </summary>
        private ValueSnapshot snapshot = new ValueSnapshot(null, ValidationSuccess.None);
        /// <summary>
        /// True while SetText writes the text, so TextChanged does not validate a second time.
        /// </summary>
        private bool isSettingText;

        public ZennorioNumericUpDown()
        {
            textBox = new TextBox { TextAlign = HorizontalAlignment.Right };
            upButton = new ArrowButton(up: true);
            downButton = new ArrowButton(up: false);
            Controls.AddRange(new Control[] { textBox, upButton, downButton });

            upButton.Click += (sender, e) => Step(+1);
            downButton.Click += (sender, e) => Step(-1);
            textBox.TextChanged += (sender, e) => { if (!isSettingText) ValidateCurrentText(); };
            textBox.KeyDown += TextBox_KeyDown;
            // Math.Sign turns any wheel delta into a single step up or down; a zero delta does
            // nothing.
            textBox.MouseWheel += (sender, e) => Step(Math.Sign(e.Delta));
            UpdateBackColor();
        }

        public event ValueChangedEventHandler ValueChanged;

        [DefaultValue(typeof(decimal), "0")]
        public decimal Minimum { get; set; } = 0;

        [DefaultValue(typeof(decimal), "100000")]
        public decimal Maximum { get; set; } = 100000;

        [DefaultValue(typeof(decimal), "1")]
        public decimal Increment { get; set; } = 1;

        /// <summary>The most decimals a valid text may have.</summary>
        [DefaultValue(0)]
        public int MaxDecimalPlaces { get; set; }

        /// <summary>The decimals shown when <see cref="Value"/> is set by code.</summary>
        [DefaultValue(0)]
        public int DefaultDecimalPlaces { get; set; }

        /// <summary>An extra rule a valid number must pass.</summary>
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public Func<decimal, bool> ValueValidator { get; set; }

        /// <summary>The number, or null while the text is not valid.</summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public decimal? Value
        {
            get => snapshot.Value;
            // Null writes an empty text, which fails parsing, so Value reads back null.
            set => SetText(value.HasValue ? Format(value.Value) : "");
        }

        /// <param name="shouldValidateCurrTextIfFailing">True: a failing state is validated again first (without raising ValueChanged).</param>
        public ValueSnapshot GetSnapshot(bool shouldValidateCurrTextIfFailing)
        {
            // A passing snapshot is returned as it is; otherwise the text is validated again and
            // snapshot restored, because Validate overwrites it. Neither the colour nor
            // ValueChanged is updated.
            if (!shouldValidateCurrTextIfFailing || snapshot.Value != null)
                return snapshot;

            var current = snapshot;
            var validated = Validate(textBox.Text);
            snapshot = current;
            return validated;
        }

        /// <summary>Validates the text again (e.g. after what the validator depends on changed).</summary>
        public void ValidateCurrentText()
        {
            var oldSnapshot = snapshot;
            var newSnapshot = Validate(textBox.Text);
            snapshot = newSnapshot;
            UpdateBackColor();
            // Comparing the flags too means that a change from out of range to too many decimals,
            // with Value null both times, still raises the event.
            if (oldSnapshot.Value != newSnapshot.Value || oldSnapshot.ValidationSuccess != newSnapshot.ValidationSuccess)
                ValueChanged?.Invoke(this, oldSnapshot, newSnapshot);
        }

        private ValueSnapshot Validate(string text)
        {
            // Comma and point both count as the decimal separator, so "1,5" parses as 1.5; only a
            // leading sign and one point are allowed, so thousands separators, exponents and inner
            // spaces fail.
            string normalized = text.Trim().Replace(',', '.');
            if (!decimal.TryParse(normalized, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out decimal number))
                return new ValueSnapshot(null, ValidationSuccess.None);

            var success = ValidationSuccess.ParseOk;
            if (Minimum <= number && number <= Maximum)
                success |= ValidationSuccess.InRange;
            int separator = normalized.IndexOf('.');
            // Counts the characters after the point. Example: with MaxDecimalPlaces 1, "2.50" has
            // two and fails although it equals 2.5; "2." has none and passes.
            if (separator < 0 || normalized.Length - separator - 1 <= MaxDecimalPlaces)
                success |= ValidationSuccess.DecimalPlacesOk;

            // Set before the validator runs so that a validator reading this control sees the
            // parsed number; ValidateCurrentText then replaces it with the final result.
            snapshot = new ValueSnapshot(number, success); // the validator may read this control's state
            // A missing validator counts as passing; the validator is never called for a text that
            // failed parsing, range or decimals.
            if (success.HasFlag(ValidationSuccess.Ok) && (ValueValidator?.Invoke(number) ?? true))
                success |= ValidationSuccess.ValidatorOk;
            return new ValueSnapshot(number, success);
        }

        private void SetText(string text)
        {
            isSettingText = true;
            try
            {
                textBox.Text = text;
            }
            finally
            {
                // Reset in finally so an exception from a TextChanged handler cannot leave
                // validation switched off.
                isSettingText = false;
            }

            ValidateCurrentText();
        }

        private string Format(decimal value)
        {
            // Required zeros for DefaultDecimalPlaces, then optional digits up to
            // MaxDecimalPlaces. Example: Default 1 and Max 3 give "0.0##", so 2.5 shows as "2.5"
            // and 2.1234 is rounded to "2.123". A culture writing a comma is read back by
            // Validate.
            string format = "0." + new string('0', DefaultDecimalPlaces) + new string('#', Math.Max(0, MaxDecimalPlaces - DefaultDecimalPlaces));
            return Math.Round(value, Math.Max(DefaultDecimalPlaces, MaxDecimalPlaces)).ToString(format, MainForm.CurrentLanguage ?? CultureInfo.CurrentCulture);
        }

        private void Step(int direction)
        {
            if (direction == 0 || !Enabled)
                return;

            // An invalid text steps from Minimum; an out-of-range number steps from itself and is
            // clamped. Example: Minimum 0, Maximum 10, Increment 3, text 9: up gives 12, clamped
            // to 10.
            decimal current = snapshot.ParsedNumber ?? Minimum;
            decimal next = Math.Max(Minimum, Math.Min(Maximum, current + direction * Increment));
            SetText(Format(next));
        }

        private void TextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Up || e.KeyCode == Keys.Down)
            {
                Step(e.KeyCode == Keys.Up ? +1 : -1);
                e.Handled = true;
            }
        }

        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            const int arrowWidth = 16;
            // The text box takes all but a 16-pixel strip on the right; the buttons split that
            // strip's height, the lower one taking the odd pixel.
            textBox.Bounds = new Rectangle(0, 0, Math.Max(0, Width - arrowWidth), Height);
            upButton.Bounds = new Rectangle(Width - arrowWidth, 0, arrowWidth, Height / 2);
            downButton.Bounds = new Rectangle(Width - arrowWidth, Height / 2, arrowWidth, Height - Height / 2);
        }

        /// <summary>A small button with a triangle pointing up or down.</summary>
        private sealed class ArrowButton : Button
        {
            private readonly bool up;

            internal ArrowButton(bool up)
            {
                this.up = up;
                // Left out of the tab order, so Tab skips the arrows; the Up and Down keys step
                // instead.
                TabStop = false;
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);
                // Half the triangle's width is a quarter of the button's shorter side, centred in
                // the button.
                float cx = Width / 2f, cy = Height / 2f, half = Math.Min(Width, Height) / 4f;
                var triangle = up
                    ? new[] { new PointF(cx - half, cy + half / 2), new PointF(cx + half, cy + half / 2), new PointF(cx, cy - half / 2) }
                    : new[] { new PointF(cx - half, cy - half / 2), new PointF(cx + half, cy - half / 2), new PointF(cx, cy + half / 2) };
                e.Graphics.FillPolygon(Enabled ? SystemBrushes.ControlText : SystemBrushes.GrayText, triangle);
            }
        }

        private void UpdateBackColor()
        {
            // Only Value counts, so a number that fails just the validator is also shown red.
            textBox.BackColor = snapshot.Value.HasValue ? SystemColors.Window : InvalidBackColor;
        }
    }
}

/*
 * Draws a battery symbol whose fill width and colour follow a charge percentage, next to a label
 * that shows the voltage. Set stores both values, rewrites the label and repaints, while
 * OnLanguageChanged only reformats the stored voltage.
 */
using System.Drawing;
using System.Windows.Forms;

namespace rootdetector2
{
    /// <summary>
    /// The measuring device's battery: a battery symbol filled to the charge level, and the voltage.
    /// </summary>
    public class BatteryControl : UserControl
    {
        private readonly Label voltsLabel;
        private double chargeInVolts;
        private int percentage;

        public BatteryControl()
        {
            DoubleBuffered = true;
            // The label starts at x 30, right of the symbol, which spans x 2 to 27 including its
            // terminal.
            voltsLabel = new Label { AutoSize = true, Location = new Point(30, 4) };
            Controls.Add(voltsLabel);
            MinimumSize = new Size(70, 22);
        }

        /// <param name="percentage">Charge level: 0 (empty), 50 or 100 (full).</param>
        public void Set(double chargeInVolts, int percentage)
        {
            this.chargeInVolts = chargeInVolts;
            this.percentage = percentage;
            OnLanguageChanged();
            Invalidate();
        }

        /// <summary>Formats the voltage in the current language.</summary>
        public void OnLanguageChanged()
        {
            voltsLabel.Text = MainForm.ToString(chargeInVolts, 1) + " V";
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var body = new Rectangle(2, 5, 22, 12);
            // The thresholds are 100 and above for green, 50 and above for orange, and anything
            // lower for red.
            var fillColor = percentage >= 100 ? Color.ForestGreen : percentage >= 50 ? Color.Orange : Color.Firebrick;
            using (var fill = new SolidBrush(fillColor))
                e.Graphics.FillRectangle(fill, body.X + 2, body.Y + 2, (body.Width - 3) * System.Math.Max(10, percentage) / 100, body.Height - 3);
            e.Graphics.DrawRectangle(Pens.DimGray, body);
            // The small bar right of the body is the battery terminal.
            e.Graphics.FillRectangle(Brushes.DimGray, body.Right + 1, body.Y + 3, 2, body.Height - 6);
        }
    }
}

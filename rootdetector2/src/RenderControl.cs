/*
 * Draws the root map of CurrentProject, either on screen or, through ExportImage, onto a bitmap of
 * a requested size. Both paths go through Draw, so an exported picture is laid out for its own
 * size rather than copied from the screen. The owner sets the project, the current ring, the next
 * and stop angles, the angle per step and the velocity range, then calls ForceRepaint; painting
 * only reads these properties. Draw fits the largest radius into the picture and paints the
 * collar, the rings, the open locations of the current ring, the measured points and the legend,
 * in that order, so later layers cover earlier ones.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using rootdetector2.Model;
using Zennorio.Log;

namespace rootdetector2
{
    /// <summary>
    /// The root map: the tree's root collar, the rings, and each measurement as a point on its ring at its
    /// angle, coloured by velocity from <see cref="VMin"/> (red) to <see cref="VMax"/> (blue). 0° is at the top,
    /// and angles grow clockwise.
    /// </summary>
    public class RenderControl : Control
    {
        private static readonly Color CollarColor = Color.FromArgb(150, 110, 70);

        public RenderControl()
        {
            // Double buffering, with all painting done in WM_PAINT, avoids flicker. ResizeRedraw
            // repaints the whole map on every resize, which is needed because the scale depends on
            // the client size.
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
            BackColor = Color.White;
            // The export button is a child control: it is shown on screen, but Draw never paints
            // it into an exported picture.
            var exportButton = CreateExportImageButton(this);
            exportButton.Click += ExportButton_Click;
            Controls.Add(exportButton);
        }

        /// <summary>
        /// True while the forms designer hosts the control; OnPaint then skips drawing.
        /// </summary>
        public static bool IsInDesigner => LicenseManager.UsageMode == LicenseUsageMode.Designtime;

        /// <summary>
        /// Lower end of the colour scale in m/s; slower points are clamped to red.
        /// </summary>
        [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public double VMin { get; set; }

        [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public double VMax { get; set; }

        /// <summary>
        /// When set, the still unmeasured locations of CurrentRing are outlined, from
        /// RawNextAngleDeg up to RawStopAngleDeg.
        /// </summary>
        [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public bool DrawFutureMeasurements { get; set; }

        /// <summary>Nothing but the background is drawn while this answers false.</summary>
        [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public Func<bool> CanRenderCallback { get; set; }

        [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public Project CurrentProject { get; set; }

        [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public string CurrentProjectFilePath { get; set; }

        [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public double RootCollarDiameterM { get; set; }

        /// <summary>The raw angle of the next measurement location of <see cref="CurrentRing"/>.</summary>
        [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public double RawNextAngleDeg { get; set; }

        /// <summary>
        /// Step of the outline loop in degrees. At zero or below, no outlines are drawn, which also
        /// keeps that loop from running forever.
        /// </summary>
        [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public double CurrentAnglePerStepDeg { get; set; }

        /// <summary>
        /// Raw angle at which the outlines stop; a location within 1e-9° of it is left out.
        /// </summary>
        [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public double RawStopAngleDeg { get; set; }

        [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public Ring CurrentRing { get; set; }

        [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public Measurement HighlightedMeasurement { get; set; }

        public void ForceRepaint() => Invalidate();

        /// <summary>A size (line width, font size) that grows with the picture: <paramref name="relativeSize"/> of its shorter side, at least <paramref name="baseSize"/>.</summary>
        public static double GetSize(double baseSize, double relativeSize, Size clientSize)
        {
            // Example: for an 800×600 picture with relativeSize 0.012, 0.012 × 600 = 7.2 px, which
            // is larger than a base of 4 and so is used.
            return Math.Max(baseSize, relativeSize * Math.Min(clientSize.Width, clientSize.Height));
        }

        /// <summary>The small button (top right of <paramref name="parent"/>) that exports a picture.</summary>
        public static Button CreateExportImageButton(Control parent)
        {
            var button = new Button
            {
                Text = "PNG",
                Font = new Font(FontFamily.GenericSansSerif, 6.5f),
                Size = new Size(34, 20),
                FlatStyle = FlatStyle.Flat,
                TabStop = false,
            };
            // Placed 4 px from the top right corner. The SizeChanged handler keeps it there when
            // the parent is resized; only its left edge has to move.
            button.Location = new Point(parent.ClientSize.Width - button.Width - 4, 4);
            parent.SizeChanged += (sender, e) => button.Left = parent.ClientSize.Width - button.Width - 4;
            return button;
        }

        /// <summary>Asks for the picture's size and resolution (default: the control's), then for the PNG file.</summary>
        /// <returns>False if cancelled.</returns>
        public static bool ShowExportImageDialogs(Control renderedControl, string projectFilePath, out string outputFilePath, out Size size, out int dpi)
        {
            outputFilePath = null;
            // The defaults offered are the control's current client size at 96 DPI; the size
            // dialog replaces them only when confirmed with OK.
            size = renderedControl.ClientSize;
            dpi = 96;
            using (var sizeDialog = new ImageSizeForm(size, dpi))
            {
                if (sizeDialog.ShowDialog(renderedControl.FindForm()) != DialogResult.OK)
                    return false;
                size = sizeDialog.ImageSize;
                dpi = sizeDialog.ImageDpi;
            }

            using (var saveDialog = new SaveFileDialog { Filter = "PNG (*.png)|*.png", DefaultExt = "png" })
            {
                // With a project file, the save dialog starts in that file's folder and suggests
                // its name with .png, so the picture lands next to the project.
                if (!string.IsNullOrEmpty(projectFilePath))
                {
                    saveDialog.InitialDirectory = Path.GetDirectoryName(projectFilePath);
                    saveDialog.FileName = Path.GetFileNameWithoutExtension(projectFilePath) + ".png";
                }

                if (saveDialog.ShowDialog(renderedControl.FindForm()) != DialogResult.OK)
                    return false;
                outputFilePath = saveDialog.FileName;
                return true;
            }
        }

        internal void ExportImage(string filePath, Size size, int dpi)
        {
            using (var bitmap = new Bitmap(size.Width, size.Height))
            {
                // The resolution is stored in the PNG. The sizes Draw uses come from GetSize on
                // the pixel size, so a larger bitmap gets thicker lines and bigger points.
                bitmap.SetResolution(dpi, dpi);
                using (var g = Graphics.FromImage(bitmap))
                    Draw(g, size);
                bitmap.Save(filePath, ImageFormat.Png);
            }
        }

        private void ExportButton_Click(object sender, EventArgs e)
        {
            try
            {
                // Cancelling either dialog ends the export quietly. Failures while writing the
                // file go to MainForm.HandleException.
                if (ShowExportImageDialogs(this, CurrentProjectFilePath, out string filePath, out Size size, out int dpi))
                    ExportImage(filePath, size, dpi);
            }
            catch (Exception ex)
            {
                MainForm.HandleException(ex);
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // A failure while drawing is logged and not rethrown from the paint handler; the map
            // stays as far as it was drawn.
            try
            {
                if (IsInDesigner)
                    return;
                Draw(e.Graphics, ClientSize);
            }
            catch (Exception ex)
            {
                FLog.Error("Failed to draw the root map!", ex);
            }
        }

        private void Draw(Graphics g, Size size)
        {
            // The background is cleared first, so the picture is left blank when there is no
            // project, the size is empty or CanRenderCallback answers false. A missing callback
            // counts as true.
            g.Clear(BackColor);
            var project = CurrentProject;
            if (project == null || size.Width <= 0 || size.Height <= 0 || !(CanRenderCallback?.Invoke() ?? true))
                return;

            g.SmoothingMode = SmoothingMode.AntiAlias;
            // The scale fits the largest of three values (any ring radius, RootCollarDiameterM and
            // 0.01 m) into 90 % of half the shorter side; the 0.01 m floor keeps an empty project
            // from dividing by zero. Example: 800×600 with a largest ring of 1.5 m gives 0.9 × 600
            // / 2 / 1.5 = 180 px per meter.
            double maxRadiusM = project.Rings.Select(r => r.Radius.Meters).DefaultIfEmpty(0).Max();
            maxRadiusM = Math.Max(Math.Max(maxRadiusM, RootCollarDiameterM), 0.01);
            float scale = (float)(0.9 * Math.Min(size.Width, size.Height) / 2 / maxRadiusM); // pixels per meter
            var center = new PointF(size.Width / 2f, size.Height / 2f);
            float lineWidth = (float)GetSize(1, 0.002, size);
            float pointRadius = (float)GetSize(4, 0.012, size);

            // The collar is a filled disc of half the diameter, centered on the picture; every
            // other element is drawn around this same center.
            float collarRadius = (float)(RootCollarDiameterM / 2 * scale);
            using (var collarBrush = new SolidBrush(CollarColor))
                g.FillEllipse(collarBrush, center.X - collarRadius, center.Y - collarRadius, 2 * collarRadius, 2 * collarRadius);

            foreach (var ring in project.Rings)
            {
                float r = (float)(ring.Radius.Meters * scale);
                // The current ring is matched by reference and drawn blue with double line width;
                // the others are silver.
                bool isCurrent = ring == CurrentRing;
                using (var pen = new Pen(isCurrent ? Color.RoyalBlue : Color.Silver, isCurrent ? 2 * lineWidth : lineWidth))
                    g.DrawEllipse(pen, center.X - r, center.Y - r, 2 * r, 2 * r);
            }

            var currentRing = CurrentRing;
            if (DrawFutureMeasurements && currentRing != null && CurrentAnglePerStepDeg > 0)
            {
                float r = (float)(currentRing.Radius.Meters * scale);
                using (var pen = new Pen(Color.Gray, lineWidth))
                using (var nextPen = new Pen(Color.Black, 2 * lineWidth))
                {
                    // Starts at the next location and steps by CurrentAnglePerStepDeg. Only the
                    // first location, where angle still equals RawNextAngleDeg exactly, gets the
                    // thick black pen. Example: next 30°, step 60° and stop 390° outline 30°, 90°,
                    // 150°, 210°, 270° and 330°; 390° is left out.
                    for (double angle = RawNextAngleDeg; angle < RawStopAngleDeg - 1e-9; angle += CurrentAnglePerStepDeg)
                    {
                        var p = PointAt(center, r, angle);
                        g.DrawEllipse(angle == RawNextAngleDeg ? nextPen : pen, p.X - pointRadius, p.Y - pointRadius, 2 * pointRadius, 2 * pointRadius);
                    }
                }
            }

            foreach (var ring in project.Rings)
            {
                float r = (float)(ring.Radius.Meters * scale);
                foreach (var measurement in ring.Measurements)
                {
                    // An angle given directly takes precedence over the one computed from the step
                    // count.
                    double angle = (measurement.AngleOverride ?? ring.GetAngle(measurement.NumSteps)).Degrees;
                    var p = PointAt(center, r, angle);
                    // The colour comes from the velocity the project derives from this ring's
                    // radius and the measurement's raw times.
                    double velocity = project.GetVelocity(ring.Radius, measurement.RawTimesUs).MetersPerSecond;
                    using (var brush = new SolidBrush(VelocityColor(velocity)))
                        g.FillEllipse(brush, p.X - pointRadius, p.Y - pointRadius, 2 * pointRadius, 2 * pointRadius);
                    // The highlighted measurement, matched by reference, gets a black circle of
                    // 1.8 times the point radius around it.
                    if (measurement == HighlightedMeasurement)
                    {
                        float hr = 1.8f * pointRadius;
                        using (var pen = new Pen(Color.Black, 2 * lineWidth))
                            g.DrawEllipse(pen, p.X - hr, p.Y - hr, 2 * hr, 2 * hr);
                    }
                }
            }

            // The legend is drawn last, so no point covers it.
            DrawLegend(g, size, lineWidth);
        }

        private void DrawLegend(Graphics g, Size size, float lineWidth)
        {
            // The bar is a quarter of the picture wide and sits in the bottom left corner, 4 px
            // from the edges. It is drawn one pixel column at a time: column i shows the colour of
            // VMin + (VMax − VMin) · i / width, using the same mapping as the points.
            float height = (float)GetSize(8, 0.02, size);
            float width = size.Width / 4f;
            var bar = new RectangleF(4, size.Height - height - 4, width, height);
            for (int i = 0; i < (int)width; i++)
            {
                using (var pen = new Pen(VelocityColor(VMin + (VMax - VMin) * i / width)))
                    g.DrawLine(pen, bar.X + i, bar.Y, bar.X + i, bar.Bottom);
            }

            using (var font = new Font(FontFamily.GenericSansSerif, (float)GetSize(7, 0.018, size), GraphicsUnit.Pixel))
            {
                // VMin is written above the bar's left end. VMax, with the unit, is written above
                // its right end and right-aligned by measuring the text.
                g.DrawString(MainForm.ToString(VMin, 0), font, Brushes.Black, bar.X, bar.Y - font.Height);
                string max = MainForm.ToString(VMax, 0) + " m/s";
                g.DrawString(max, font, Brushes.Black, bar.Right - g.MeasureString(max, font).Width, bar.Y - font.Height);
            }
        }

        /// <summary>0° at the top, clockwise.</summary>
        private static PointF PointAt(PointF center, float radius, double angleDeg)
        {
            double radians = angleDeg * Math.PI / 180;
            // x uses sine and y uses minus cosine, because screen y grows downwards. So 0° is at
            // the top and 90° to the right of the center.
            return new PointF(center.X + radius * (float)Math.Sin(radians), center.Y - radius * (float)Math.Cos(radians));
        }

        /// <summary>Red at v_min (and below), through yellow and green, to blue at v_max (and above).</summary>
        private Color VelocityColor(double velocity)
        {
            // t is the velocity's position in [VMin, VMax], clamped to [0, 1]. With an empty or
            // reversed range, every point gets t = 0.5, hue 120, green. Example: VMin 1000, VMax
            // 2000 and v 1250 give t = 0.25 and hue 60, yellow.
            double t = VMax > VMin ? Math.Max(0, Math.Min(1, (velocity - VMin) / (VMax - VMin))) : 0.5;
            return ColorFromHue(240 * t);
        }

        private static Color ColorFromHue(double hue)
        {
            // Colours are fully saturated: within each 60° band one channel stays at 1 while x
            // rises or falls linearly. Example: hue 90 gives 90 / 60 % 2 = 1.5 and x = 0.5, so
            // (0.5, 1, 0), a yellowish green. VelocityColor only passes hues from 0 to 240, which
            // end in blue (0, 0, 1).
            double x = 1 - Math.Abs(hue / 60 % 2 - 1);
            (double r, double g, double b) = hue < 60 ? (1d, x, 0d) : hue < 120 ? (x, 1d, 0d) : hue < 180 ? (0d, 1d, x) : (0d, x, 1d);
            return Color.FromArgb((int)(255 * r), (int)(255 * g), (int)(255 * b));
        }

        /// <summary>Asks for the width, height and resolution of an exported picture.</summary>
        private sealed class ImageSizeForm : Form
        {
            private readonly NumericUpDown width;
            private readonly NumericUpDown height;
            private readonly NumericUpDown dpi;

            internal ImageSizeForm(Size size, int imageDpi)
            {
                Text = "PNG";
                FormBorderStyle = FormBorderStyle.FixedDialog;
                StartPosition = FormStartPosition.CenterParent;
                MinimizeBox = false;
                MaximizeBox = false;
                ClientSize = new Size(220, 130);
                width = AddRow("width [px]", 10, size.Width, 20000);
                height = AddRow("height [px]", 40, size.Height, 20000);
                dpi = AddRow("DPI", 70, imageDpi, 2400);
                var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(56, 100), Size = new Size(75, 23) };
                var cancel = new Button { Text = Translations.Get("buttonCancel") ?? "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(137, 100), Size = new Size(75, 23) };
                Controls.AddRange(new Control[] { ok, cancel });
                AcceptButton = ok;
                CancelButton = cancel;
            }

            /// <summary>
            /// Read after the dialog closes with OK; the values are whole pixels, already within
            /// the limits AddRow set.
            /// </summary>
            internal Size ImageSize => new Size((int)width.Value, (int)height.Value);

            internal int ImageDpi => (int)dpi.Value;

            private NumericUpDown AddRow(string label, int top, int value, int maximum)
            {
                // The value is clamped to [1, maximum] before it is assigned, because
                // NumericUpDown throws for a value outside its range, such as a zero-width
                // control.
                var input = new NumericUpDown { Location = new Point(110, top), Width = 100, Minimum = 1, Maximum = maximum, Value = Math.Max(1, Math.Min(maximum, value)) };
                Controls.Add(new Label { Text = label, Location = new Point(10, top + 3), AutoSize = true });
                Controls.Add(input);
                return input;
            }
        }
    }
}

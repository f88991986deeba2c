// Stand-in for the ScottPlot.WinForms package (not served by the package registry here; only the
// ScottPlot core 5.1.59 is). FormsPlot is a Control that draws its ScottPlot.Plot, rendered by the core
// library at the control's size, whenever it is painted (Refresh redraws it). Mouse interaction is not
// part of it: Interaction and UserInputProcessor only hold the IsEnabled switch the program sets.
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace ScottPlot.WinForms
{
    public class FormsPlot : Control
    {
        public FormsPlot()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        }

        public Plot Plot { get; } = new Plot();

        public Switch Interaction { get; } = new Switch();

        public Switch UserInputProcessor { get; } = new Switch();

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (ClientSize.Width <= 0 || ClientSize.Height <= 0)
                return;

            using (var image = Plot.GetImage(ClientSize.Width, ClientSize.Height))
            using (var stream = new MemoryStream(image.GetImageBytes(ImageFormat.Png, 100)))
            using (var bitmap = new Bitmap(stream))
            {
                e.Graphics.DrawImageUnscaled(bitmap, 0, 0);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                Plot.Dispose();
            base.Dispose(disposing);
        }

        public class Switch
        {
            public bool IsEnabled { get; set; } = true;
        }
    }
}

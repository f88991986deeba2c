using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Zennorio.WinForms.Utils
{
    /// <summary>
    /// The position and size of a window, and whether it is maximized.
    /// </summary>
    public class WindowRect
    {
        public WindowRect(bool isMaximized, Point location, Size size)
        {
            IsMaximized = isMaximized;
            Location = location;
            Size = size;
        }

        public bool IsMaximized { get; }

        public Point Location { get; }

        public Size Size { get; }

        /// <summary>The window's normal bounds (also when maximized).</summary>
        public static WindowRect From(Form form)
        {
            bool isMaximized = form.WindowState == FormWindowState.Maximized;
            // When maximized or minimized, Bounds is the current screen rectangle. RestoreBounds
            // holds the normal one. A minimized window is saved as not maximized.
            var bounds = form.WindowState == FormWindowState.Normal ? form.Bounds : form.RestoreBounds;
            return new WindowRect(isMaximized, bounds.Location, bounds.Size);
        }

        /// <summary>Moves (and if needed shrinks) the rectangle into the working area of the screen showing <paramref name="control"/>.</summary>
        public WindowRect ClampToScreenOf(Control control)
        {
            // Without a control, the first screen is used, falling back to the primary screen.
            var area = (control != null ? Screen.FromControl(control) : Screen.AllScreens.FirstOrDefault() ?? Screen.PrimaryScreen).WorkingArea;
            int width = System.Math.Min(Size.Width, area.Width);
            int height = System.Math.Min(Size.Height, area.Height);
            // Size is shrunk first, so the rectangle always fits. Example: a 1920 wide area at 0
            // and an 800 wide window at x 1500 gives x = min(1500, 1120) = 1120.
            int x = System.Math.Max(area.Left, System.Math.Min(Location.X, area.Right - width));
            int y = System.Math.Max(area.Top, System.Math.Min(Location.Y, area.Bottom - height));
            return new WindowRect(IsMaximized, new Point(x, y), new Size(width, height));
        }

        /// <summary>Applies the rectangle to a form that is not shown yet.</summary>
        public void ApplyToBeforeFormLoad(Form form)
        {
            // Without Manual, the form's start position would replace Location when the form is
            // shown.
            form.StartPosition = FormStartPosition.Manual;
            ApplyTo(form);
        }

        public void ApplyTo(Form form)
        {
            // Location and size are set in Normal state, so they become the normal bounds.
            // Maximizing afterwards keeps them as the restore bounds.
            form.WindowState = FormWindowState.Normal;
            form.Location = Location;
            form.Size = Size;
            if (IsMaximized)
                form.WindowState = FormWindowState.Maximized;
        }
    }
}

using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace rootdetector2
{
    /// <summary>
    /// A label whose text colour shows a status.
    /// </summary>
    public class StatusLabel : Label
    {
        public enum StatusOption
        {
            Disabled,
            Error,
            Warning,
            OK,
        }

        private StatusOption status = StatusOption.Disabled;

        [DefaultValue(StatusOption.Disabled)]
        public StatusOption Status
        {
            get => status;
            set
            {
                status = value;
                ForeColor = ColorOf(value);
            }
        }

        private static Color ColorOf(StatusOption status)
        {
            switch (status)
            {
                case StatusOption.Error: return Color.Firebrick;
                case StatusOption.Warning: return Color.DarkOrange;
                case StatusOption.OK: return Color.ForestGreen;
                // Disabled, and any undefined value, give DimGray.
                default: return Color.DimGray;
            }
        }
    }

    /// <summary>
    /// A combo box whose items' texts can be refreshed after the items changed.
    /// </summary>
    public class RefreshItemsComboBox : ComboBox
    {
        /// <summary>
        /// The new method exposes the protected ComboBox.RefreshItems, so callers can redraw item
        /// texts after the items' ToString changed.
        /// </summary>
        public new void RefreshItems() => base.RefreshItems();

        /// <summary>
        /// The box fills what its table cell gives it, so a width set for it is not kept as its own:
        /// mono's TableLayoutPanel would widen the auto-sized column it spans and push the Open button out.
        /// </summary>
        protected override void SetBoundsCore(int x, int y, int width, int height, BoundsSpecified specified)
        {
            // Only the width is dropped, and only while docked to Fill. Position and height still
            // pass as given.
            base.SetBoundsCore(x, y, width, height, Dock == DockStyle.Fill ? specified & ~BoundsSpecified.Width : specified);
        }
    }
}

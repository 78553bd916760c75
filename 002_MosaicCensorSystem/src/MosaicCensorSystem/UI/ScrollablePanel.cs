using System.Drawing;
using System.Windows.Forms;

namespace MosaicCensorSystem.UI
{
    /// <summary>
    /// Scroll container (AutoScroll) that fills its parent and holds an inner
    /// ScrollableFrame panel for all visual content.
    ///
    /// Usage pattern:
    ///   var scrollPanel = new ScrollablePanel();
    ///   scrollPanel.ScrollableFrame.Controls.Add(myControl);
    ///   container.Controls.Add(scrollPanel);
    /// </summary>
    public class ScrollablePanel : Panel
    {
        /// <summary>
        /// The inner content panel that holds all scrollable children.
        /// Callers should add their UI controls to this panel rather than to the
        /// ScrollablePanel itself.
        /// </summary>
        public Panel ScrollableFrame { get; }

        public ScrollablePanel()
        {
            AutoScroll = true;
            // Fills the parent's client area, so the scrollbars track the parent's visible size.
            Dock = DockStyle.Fill;
            BackColor = SystemColors.Control;

            // GrowAndShrink sizes the inner frame to its children. The outer AutoScroll panel then
            // scrolls once the content exceeds its visible area.
            ScrollableFrame = new Panel
            {
                Location = new Point(0, 0),
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink
            };
            Controls.Add(ScrollableFrame);
        }
    }
}

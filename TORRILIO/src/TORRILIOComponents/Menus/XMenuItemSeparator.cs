/*
 * Draws a fixed-size menu separator into a bitmap when it is constructed, then paints that bitmap
 * at its origin. BetweenMenus draws a black line from WidgetSettings offsets, while AfterMenus
 * uses the BarSeparator resource scaled to the item width.
 */
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;
using TORRILIO.Common;
using torrilio.Properties;

namespace TORRILIO.TORRILIOComponents.Menus
{
    /// <summary>
    /// Menuitem separator class
    /// </summary>
    internal class XMenuItemSeparator : ToolStripSeparator
    {
        public enum XStyle { BetweenMenus, AfterMenus };
        private Image image;

        /// <summary>
        /// Initializes a new instance of the <see cref="XMenuItemSeparator"/> class.
        /// </summary>
        /// <param name="style">The separator style between menu items.</param>
        public XMenuItemSeparator(XStyle style)
            : base()
        {
            Init(style);
        }

        private void Init(XStyle style)
        {
            Size = WidgetSettings.XMenuItemSeparatorSize;
            // The bitmap is sized from the Size just set, so the separator's size must be set
            // before this line.
            image = new Bitmap(Width, Height);
            var g = Graphics.FromImage(image);
            if (style == XStyle.BetweenMenus)
            {
                g.FillRectangle(Brushes.Transparent, new Rectangle(0, 0, image.Width, image.Height));
                var from = new Point(WidgetSettings.XMSeparatorUpShift.X, WidgetSettings.XMSeparatorUpShift.Y);
                // The end point adds the item height to the vertical offset, so the line spans the
                // item's full height plus the configured shift.
                var to = new Point(WidgetSettings.XMSeparatorDownShift.X, Height + WidgetSettings.XMSeparatorDownShift.Y);
                using (var pen = new Pen(Brushes.Black, WidgetSettings.XMSeparatorLineWIdth))
                {
                    g.DrawLine(pen, from, to);
                }
            }
            else if (style == XStyle.AfterMenus)
            {
                // The blank bitmap is dropped and replaced by the resource image, scaled to the
                // item width and 26 pixels high. A style that matches neither branch keeps the
                // blank bitmap.
                g.Dispose();
                image.Dispose();
                image = new Bitmap(Resources.BarSeparator, this.Width, 26);
            }
            g.Dispose();
        }

        /// <summary>
        /// Raises the Paint event
        /// </summary>
        /// <param name="e">event arguments</param>
        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            e.Graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
            // Only the prepared image is drawn, so nothing else paints this separator.
            e.Graphics.DrawImage(image, 0, 0);
        }
    }
}

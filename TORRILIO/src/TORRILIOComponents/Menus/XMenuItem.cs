using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using TORRILIO.Common;

namespace TORRILIO.TORRILIOComponents.Menus
{
    /// <summary>
    /// Definited menu item class
    /// </summary>
    public class XMenuItem : ToolStripMenuItem
    {
        #region Private Fields
        /// <summary>
        /// Selected menu item color
        /// </summary>
        private Color selectedColor;
        /// <summary>
        /// Graphic path, which gives oval shape to menu items
        /// </summary>
        private GraphicsPath path;
        /// <summary>
        /// Point where menu item text should start
        /// </summary>
        private PointF textPoint;
        /// <summary>
        /// Size of the text preceding the shortcut character
        /// </summary>
        private SizeF shortcutTextSize;      
        /// <summary>
        /// Brush for regular menu items
        /// </summary>
        private Brush regularBrush;     
        /// <summary>
        /// Brush for menu items with opened drop down form
        /// </summary>
        private Brush onDropDownBrush;
        #endregion      

        /// <summary>
        /// Initializes a new instance of the <see cref="XMenuItem"/> class.
        /// </summary>
        /// <param name="text">Menu item name.</param>
        public XMenuItem(string text)
            : base()
        {           
            Init(text);            
        }

        #region Protected functions
        /// <summary>
        /// Raises the Paint event
        /// </summary>
        /// <param name="e">event arguments</param>
        protected override void OnPaint(PaintEventArgs e)
        {
            var clipperLocation = e.ClipRectangle.Location;
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            e.Graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
            var selectedRect = new Rectangle(clipperLocation, this.Bounds.Size);
            // When the drop-down is open, the black fill takes precedence over the translucent
            // selection color.
            if (Selected || DropDown.Visible)
            {
                //Draw eather standard selected item or opened item with drop down form
                if (DropDown.Visible)
                {
                    e.Graphics.FillPath(Brushes.Black, path);
                }
                else
                {
                    using (var selectedBrush = new SolidBrush(selectedColor))
                    {
                        e.Graphics.FillPath(selectedBrush, path);
                    }
                }
            }
            //Paint text
            var brush = DropDown.Visible ? onDropDownBrush : regularBrush;
            e.Graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            e.Graphics.DrawString(Text, Font, brush, textPoint);
        }
        #endregion
        #region Private functions
        /// <summary>
        /// Initializes menu item attributes
        /// </summary>
        /// <param name="text">Menu item name.</param>
        private void Init(string text)
        {            
            AutoSize = false;
            Font = WidgetSettings.XMenuItemFont;
            // Alpha 45 of 255 black gives a light darkening over the background.
            selectedColor = Color.FromArgb(45, 0, 0, 0);
            // Subscribed before Text is assigned below, so that assignment builds the path and
            // textPoint that OnPaint uses.
            TextChanged += XMenuItem_TextChanged;
            int ampersandPosition;
            // Only the first '&' is removed from the shown text, and the text before it is
            // measured. Example: "E&xit" shows "Exit" and measures "E".
            if ((ampersandPosition = text.IndexOf('&')) != -1)
            {
                Text = text.Substring(0, ampersandPosition) + text.Substring(ampersandPosition + 1);
                shortcutTextSize = ImageUtils.GetStringSize(text.Substring(0, ampersandPosition), Font);
            }
            else
            {
                Text = text;
            }
            regularBrush = new SolidBrush(ForeColor);
            onDropDownBrush = new SolidBrush(Color.White);
            // Every item gets an XMenuDropDown, so its sub-menu is drawn by hand as well.
            DropDown = new XMenuDropDown();
        }

        /// <summary>
        /// Occures when text of button is changed
        /// </summary>
        /// <param name="sender">sender object</param>
        /// <param name="e">event arguments</param>
        void XMenuItem_TextChanged(object sender, EventArgs e)
        {
            var stringSize = ImageUtils.MeasureStringSizeF(Text, Font);
            // The text is centred, then shifted 8 px right and 4 px down. Example: size 60x22 with
            // text 30x14 gives (23, 8). This is computed only when Text changes; a later size
            // change does not move it.
            textPoint = new PointF((Size.Width - stringSize.Width) / 2 + 8, (Size.Height - stringSize.Height) / 2 + 4);
            var elipseSize = WidgetSettings.XMIElipseSize;
            var initRectangle = new Rectangle(ContentRectangle.Location, ContentRectangle.Size);
            initRectangle.Location = new Point(initRectangle.Location.X + 7, initRectangle.Location.Y);
            initRectangle.Size = new Size(initRectangle.Size.Width, initRectangle.Height);
            if (path != null)
            {
                path.Dispose();
            }
            path = GetPath
            (
                new Point(initRectangle.Location.X, initRectangle.Location.Y),
                new Point(initRectangle.Location.X + initRectangle.Width, initRectangle.Location.Y),
                new Point(initRectangle.Location.X + initRectangle.Width, initRectangle.Location.Y + initRectangle.Height+1),
                new Point(initRectangle.Location.X, initRectangle.Location.Y + initRectangle.Height+1),
                elipseSize.Height,
                elipseSize.Width
            );
            Matrix m = new Matrix();
            // The finished outline is moved 3 px down.
            m.Translate(0.0f, 3.0f);
            path.Transform(m);
            m.Dispose();
        }

        /// <summary>
        /// Creates oval path for selected menu item
        /// </summary>
        /// <param name="a">a - new path segment</param>
        /// <param name="b">b - new path segment</param>
        /// <param name="c">c - new path segment</param>
        /// <param name="d">d - new path segment</param>
        /// <param name="h">height</param>
        /// <param name="w">width</param>
        /// <returns>Oval path as GRaphicsPath object</returns>
        private GraphicsPath GetPath(Point a, Point b, Point c, Point d, int h, int w)
        {
            var path = new GraphicsPath();
            // A rounded rectangle traced clockwise from the top edge, with corner arcs w wide and
            // h tall. Example: a at x 7, b at x 67 and w 5 give a top edge from 12 to 62.
            path.AddLine(new Point(a.X + w, a.Y), new Point(b.X - w, b.Y));
            path.AddArc(new Rectangle(new Point(b.X - 2 * w, b.Y), new Size(2 * w, 2 * h)), -90, 90);
            path.AddLine(new Point(b.X, b.Y + h), new Point(c.X, c.Y - h));
            path.AddArc(new Rectangle(new Point(c.X - 2 * w, c.Y - 2 * h), new Size(2 * w, 2 * h)), 0, 90);
            path.AddLine(new Point(c.X - w, c.Y), new Point(d.X + w, d.Y));
            path.AddArc(new Rectangle(new Point(d.X, c.Y - 2 * h), new Size(2 * w, 2 * h)), 90, 90);
            path.AddLine(new Point(d.X, d.Y - h), new Point(a.X, a.Y + h));
            path.AddArc(new Rectangle(new Point(a.X, a.Y), new Size(2 * w, 2 * h)), 180, 90);
            return path;
        }
        #endregion
    }
}

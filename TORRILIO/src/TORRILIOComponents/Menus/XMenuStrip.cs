/*
 * Gives a menu strip a background built from three resource bitmaps: a 13-pixel left cap, a
 * 13-pixel right cap, and a middle band tiled across a bitmap as wide as the primary screen.
 * CreateBackGround combines them into a 35-pixel-high image the width of the strip. The
 * SizeChanged handler builds a new background and disposes the old one. ItemAdded gives menu items
 * and separators fixed sizes so that they fit the 35-pixel height.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using torrilio;
using TORRILIO.Common;

namespace TORRILIO.TORRILIOComponents.Menus
{
    public class XMenuStrip : MenuStrip
    {
        private Bitmap left;
        private Bitmap center;
        private Bitmap right;
        private int prevWidth;
        public XMenuStrip() : base()
        {
            this.BackColor = System.Drawing.Color.Transparent;
            this.AutoSize = false;
            // 35 matches the height of the bitmaps. SizeChanged raises the height back to 35 if it
            // shrinks.
            this.Height = 35;
            initBitmapsImages();
            this.BackgroundImage = CreateBackGround();
            this.SizeChanged += new EventHandler(XMenuStrip_SizeChanged);
            this.ItemAdded += new ToolStripItemEventHandler(XMenuStrip_ItemAdded);
            this.Location = new System.Drawing.Point(0, 0);
            this.TabIndex = 0;
            this.Padding = new Padding(4, this.Padding.Top, this.Padding.Right, this.Padding.Bottom);
        }

        /// <summary>
        /// Menu items get a fixed size of 46x30. The first item added is 45 wide but gains one
        /// pixel of margin on each side, so it takes 47 pixels plus its original margins.
        /// </summary>
        private void XMenuStrip_ItemAdded(object sender, ToolStripItemEventArgs e)
        {
            ToolStripItem item = e.Item;
            if (item is ToolStripMenuItem)
            {
                item.AutoSize = false;
                item.Size = new Size(46, 30);
                if (Items.Count == 1)
                {
                    item.Size = new Size(45, 30);
                    item.Margin = new Padding(item.Margin.Left + 1, item.Margin.Top, item.Margin.Right + 1, item.Margin.Bottom);
                }
            }
            else if (item is ToolStripSeparator)
            {
                item.AutoSize = false;
                item.Size = new Size(2, 30);
            }
        }

        /// <summary>
        /// The BarM resource is scaled to 1x35 and tiled into a bitmap as wide as the primary
        /// screen. CreateBackGround later scales that band to the width it needs, and since every
        /// column of the band is identical, the scaling does not distort it. The band is rebuilt on
        /// each call, while the caps are created only once.
        /// </summary>
        private void initBitmapsImages()
        {
            if (center != null)
                center.Dispose();
            center = new Bitmap(Screen.PrimaryScreen.Bounds.Width, this.Height);
            Bitmap band = new Bitmap(torrilio.Properties.Resources.BarM, 1, 35);
            ImageUtils.CreateImageRepeatedly(band, center, true);
            band.Dispose();
            if (left == null)
                left = new Bitmap(torrilio.Properties.Resources.BarL, 13, 35);
            if (right == null)
                right = new Bitmap(torrilio.Properties.Resources.BarR, 13, 35);
        }

        private void XMenuStrip_SizeChanged(object sender, EventArgs e)
        {
            if (Height < 35)
                Height = 35;
            if (Width != prevWidth)
            {
                // The old image is disposed only after the new one has been assigned, so the
                // control never holds a disposed background.
                Image previous = this.BackgroundImage;
                this.BackgroundImage = CreateBackGround();
                if (previous != null)
                    previous.Dispose();
            }
        }
        private Image CreateBackGround()
        {
            if (center == null || right == null || left == null) 
            {
                initBitmapsImages();
            }
            // For a Width of 400, the left cap is drawn at x = 3 and the right cap at x = 387. The
            // middle piece is 400 - 13 - 13 - 3 = 371 pixels wide, drawn from x = 16, so it ends
            // exactly where the right cap begins.
            Bitmap bmp = new Bitmap(Width, 35);
            Graphics g = Graphics.FromImage(bmp);
            int paddingW = 3;
            // left and right are the same caps, made once.
            g.DrawImage(left, new Point(paddingW, 0));
            g.DrawImage(right, new Point(Width - 13, 0));
            // Rebuilds the band if the primary screen has become wider than it was when the band
            // was made.
            if (center.Width < Screen.PrimaryScreen.Bounds.Width)
            {
                initBitmapsImages();
            }
            // A strip 29 pixels wide or narrower gives the middle piece a width of zero or less,
            // which the Bitmap constructor rejects.
            using (Bitmap middle = new Bitmap(center, Width - 13 - 13 - paddingW, 35))
            {
                g.DrawImageUnscaled(middle, new Point(13 + paddingW, 0));
            }
            g.Dispose();
           
            return bmp;
        }
    }
}

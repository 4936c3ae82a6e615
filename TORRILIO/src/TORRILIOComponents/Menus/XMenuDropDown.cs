using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;
using TORRILIO.Common;
using TORRILIO.TORRILIOComponents.Forms;

namespace TORRILIO.TORRILIOComponents.Menus
{
    /// <summary>
    /// Defines a menu dropdown class
    /// </summary>
    public class XMenuDropDown : ContextMenuStrip
    {
        #region Private Fields
        /// <summary>
        /// Margin used by the first item
        /// </summary>
        private Padding firsItemMergin;
        /// <summary>
        /// Selected drop down item backcolor
        /// </summary>
        private Brush selectedBrush;
        /// <summary>
        /// Regular drop down item font color
        /// </summary>
        private Brush regularFontColor;
        /// <summary>
        /// Selected drop down item font color
        /// </summary>
        private Brush selectedFontColor;
        ///<summary>Horizontal alignment of separators</summary>
        private int separatorAligment;
        /// <summary>
        /// Drop down form separator image
        /// </summary>
        private Image separatorImage;
        /// <summary>
        /// Drop down form item indentation
        /// </summary>
        private int aligmentLeft;
        /// <summary>
        /// Location drop down form background image
        /// </summary>
        private Point backGroungImageLocation = new Point(0, 0);
        /// <summary>
        /// Drop down form background image
        /// </summary>
        private Image backGroungImage;         
        /// <summary>
        /// Image attribute for wrapping drop form background image
        /// </summary>
        private ImageAttributes attr = new ImageAttributes();        
        /// <summary>
        /// Horizontal shift between drop down form arrow and it's right boarder
        /// </summary>
        private int multipleSift;        
        /// <summary>
        /// Location drop down item name text
        /// </summary>
        private Point textLocationShift;        
        /// <summary>
        /// Shift for selected drop down item
        /// </summary>
        private Rectangle selectedRectShift;
        #endregion                

        /// <summary>
        /// Initializes a new instance of the <see cref="XMenuDropDown"/> class.
        /// </summary>
        public XMenuDropDown()
            : base()
        {
            Init();
        }

        #region Protected Funcitons
        /// <summary>
        /// Raises the Paint event for ContextMenu Control
        /// </summary>
        /// <param name="e">event arguments</param>
        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;       
            //Draw selected items and print strings
            for (int i = 0; i < Items.Count; i++)
            {
                //Draw rectangle
                if (Items[i].Selected)
                {
                    var location = Items[i].Bounds.Location;
                    // The highlight is the item bounds moved and grown by selectedRectShift.
                    var selectedRect = new Rectangle
                    (
                        location.X + selectedRectShift.Location.X,
                        Items[i].Bounds.Y + selectedRectShift.Location.Y,
                        Items[i].Bounds.Size.Width + selectedRectShift.Size.Width,
                        Items[i].Bounds.Height + selectedRectShift.Size.Height
                    );
                    g.FillRectangle(selectedBrush, selectedRect);
                }

                if (Items[i] is System.Windows.Forms.ToolStripMenuItem)
                {
                    //Draw multiple sing
                    if (((System.Windows.Forms.ToolStripMenuItem)Items[i]).DropDownItems.Count > 0)
                    {
                        var bounds = Items[i].Bounds;
                        // The sub-menu arrow is a triangle one third of the item height, placed
                        // multipleSift past the item's right edge. Example: height 22 gives
                        // stripSize 7, with points at y+7 and y+14 and the tip at y+10 (1.5 * 7 =
                        // 10.5, truncated).
                        var stripSize = bounds.Size.Height / 3;
                        g.FillPolygon
                        (
                            Items[i].Selected ? selectedFontColor : regularFontColor,
                            new Point[]
                            {
                                new Point(bounds.Location.X + bounds.Size.Width + multipleSift, bounds.Location.Y + stripSize),
                                new Point(bounds.Location.X + bounds.Size.Width + multipleSift ,  (bounds.Location.Y + 2*stripSize)),
                                new Point(bounds.Location.X + bounds.Size.Width + stripSize + multipleSift, (int)(bounds.Location.Y + 1.5 * stripSize))
                            }
                        );
                    }

                    // The text gets the drop-down width less the left and right text shifts.
                    var str = ImageUtils.GetString(Items[i].Text, this.Width - WidgetSettings.menuDropDownTextLocationShift.X - WidgetSettings.menuDropDownTextRightShift.Width, this.Font.FontFamily.Name , this.Font.Size);
                    //Draw additional information as string
                    g.DrawString(str, Font, Items[i].Selected ? selectedFontColor : regularFontColor, new Point(textLocationShift.X, Items[i].Bounds.Location.Y + textLocationShift.Y));
                }
                else if (Items[i] is ToolStripSeparator)
                {
                    var location = Items[i].Bounds.Location;
                    var temp = new Point(location.X + separatorAligment, Items[i].Bounds.Location.Y);
                    // separatorImage is created in ItemAdded when the first separator arrives, so
                    // it is set whenever a separator is present.
                    g.DrawImage(separatorImage, temp);
                }
            }
        }

        /// <summary>
        /// Raises the Paint event for background
        /// </summary>
        /// <param name="e">event arguments</param>
        protected override void OnPaintBackground(PaintEventArgs e)
        {
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            e.Graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
            // BackgroundImage is the screen capture taken when the drop-down became visible. It
            // stands in for transparency, and the drawn background is laid over it.
            e.Graphics.DrawImage(BackgroundImage, backGroungImageLocation);
            e.Graphics.DrawImage(
                backGroungImage,
                new Rectangle(0, 0, Width, Height),
                0, 0, Width, Height,
                GraphicsUnit.Pixel, attr
                );
        }

        /// <summary>
        /// Raises the VisibleChanged event
        /// </summary>
        /// <param name="e">event arguments</param>
        protected override void OnVisibleChanged(EventArgs e)
        {
            // The form must finish painting before base raises VisibleChanged, because that
            // event's handler captures the screen under the drop-down. After hiding, the area it
            // covered is repainted.
            XGrayOutableForm.Current.Update();
            base.OnVisibleChanged(e);
            if (!Visible)
            {
                XGrayOutableForm.Current.Invalidate();
            }
        }
        #endregion
        #region Private Functions
        /// <summary>
        /// Sets main drop down form settings
        /// </summary>
        private void Init()
        {
            BackColor = Color.Transparent;
            ItemAdded += XToolStripDropDown_ItemAdded;
            SizeChanged += DropDown_SizeChanged;
            // AutoSize is off because Height is managed by hand in ItemAdded.
            AutoSize = false;
            DropShadowEnabled = false;
            selectedBrush = WidgetSettings.menuDropDownSelectedItemBackColor;
            regularFontColor = WidgetSettings.menuDropDownRegulartemFontColor;
            selectedFontColor = WidgetSettings.menuDropDownSelectedFontColor;
            // Starting height is 32 and each added item adds its height. Example: three 22 px
            // items give 32 + 66 = 98.
            Size = new Size(161, 32);
            separatorAligment = WidgetSettings.menuDropDownSeparatorAligment;
            aligmentLeft = WidgetSettings.menuDropDownAligmentLeft;
            firsItemMergin = WidgetSettings.menuDropDownfirsItemMergin;
            Font = WidgetSettings.menuDropDownFont;
            textLocationShift = WidgetSettings.menuDropDownTextLocationShift;
            selectedRectShift = WidgetSettings.XMDropDownSlectedRectShift;
            multipleSift = WidgetSettings.XMDropDownSelectMultipleSift;
            backGroungImageLocation = WidgetSettings.XMDropDownBGLocation;            
            VisibleChanged += XMenuDropDown_VisibleChanged;
            // Built for the current size and rebuilt on every SizeChanged.
            backGroungImage = ImageUtils.InitDropDownBackGround(this);
        }

        /// <summary>
        /// Occurs when DropDown size changes
        /// </summary>
        /// <param name="sender">Sender Object</param>
        /// <param name="e">Event arguments</param>
        void DropDown_SizeChanged(object sender, EventArgs e)
        {
            backGroungImage = ImageUtils.InitDropDownBackGround(this);
        }

        /// <summary>
        /// Occures when adding item to the drop down form
        /// </summary>
        /// <param name="sender">Sender object</param>
        /// <param name="e">Tool strip event parameters</param>
        void XToolStripDropDown_ItemAdded(object sender, ToolStripItemEventArgs e)
        {
            var item = e.Item;
            if (item is ToolStripMenuItem)
            {
                // Menu items are widened to the drop-down's width, never narrowed.
                if (item.Width < Width)
                {
                    item.Width = Width;
                }
            }
            else if (item is ToolStripSeparator)
            {
                item.AutoSize = false;
                item.Size = new Size(Width - WidgetSettings.XmddsWidthDelta, WidgetSettings.XMDropDownSeparatorHeight);
                if (separatorImage == null)
                {
                    separatorImage = ImageUtils.CreateDropDownSeparator(this);
                }
            }

            // Height grows by every added item, separators included.
            Height += item.Height;
            // The first item's margin is always replaced by firsItemMergin, overriding any margin
            // set before it was added.
            if (Items.Count == 1)
            {
                item.Margin = firsItemMergin;
            }
        }

        /// <summary>
        /// Occurs when VisibleChanged
        /// </summary>
        /// <param name="sender">Sender object</param>
        /// <param name="e">Event arguments</param>
        void XMenuDropDown_VisibleChanged(object sender, EventArgs e)
        {
            if (!Visible)
            {
                return;
            }
            // Captures the screen area under the drop-down each time it is shown, so the painted
            // background matches what lies behind it.
            var temp = new Bitmap(Size.Width, Size.Height);
            var g = Graphics.FromImage(temp);            
            var imageLocation = RectangleToScreen(ClientRectangle).Location;
            g.CopyFromScreen(imageLocation.X, imageLocation.Y, 0, 0, Size, CopyPixelOperation.SourceCopy);
            g.Dispose();
            Image previous = BackgroundImage;
            BackgroundImage = temp;
            if (previous != null)
            {
                previous.Dispose();
            }
        }
        #endregion
    }
}

/*
 * Draws a flat button entirely from bitmaps. Construction turns off the framework's own chrome,
 * loads six state images and wires mouse, enable and focus handlers that swap BackgroundImage.
 * OnPaint stretches whichever image is current over the control and centres the caption on it. The
 * Default flag, set from outside, decides between the selected and plain variants in these
 * handlers, so setting it is how the highlighted state is chosen.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Text;
using torrilio.Properties;
using TORRILIO.Common;
using System.Drawing.Imaging;

namespace TORRILIO.TORRILIOComponents.Buttons
{
    public class XButton : Button
    {
        public XButton()
            : base()
        {
            // Set before init so the first paint already has an image; init then fills the six
            // state properties, with ButtonUpImage taken from the same resource.
            BackgroundImage = Resources.BUp;

            init();
        }

        public Bitmap ButtonDisabledImage { get; set; }

        public Bitmap ButtonUpImage { get; set; }

        public Bitmap ButtonSelectedImage { get; set; }

        public Bitmap ButtonSelectedOverImage { get; set; }

        public Bitmap ButtonOverImage { get; set; }

        public Bitmap ButtonDownImage { get; set; }

        bool isDefault;
        /// <summary>
        /// The flag is always stored, but the image changes only while Enabled; when a disabled
        /// button is re-enabled, XButton_EnabledChanged picks Selected or Up from this flag.
        /// </summary>
        public bool Default
        {
            get
            {
                return isDefault;
            }
            set
            {
                isDefault = value;
                if (Enabled)
                {
                    if (value)
                        BackgroundImage = ButtonSelectedImage;
                    else
                        BackgroundImage = ButtonUpImage;
                }
            }
        }

        /// <summary>
        /// Returning false suppresses the dotted focus rectangle that would otherwise be drawn over
        /// the images.
        /// </summary>
        protected override bool ShowFocusCues
        {
            get { return false; }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            e.Graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
            e.Graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;

            // The current state image is stretched to the full client size, then the caption is
            // centred: for an 80-wide button and 30-wide text, x = (80 - 30) / 2 + 0.5 = 25.5.
            e.Graphics.DrawImage(BackgroundImage, new Rectangle(0, 0, Width, Height));
            SizeF sizef = ImageUtils.MeasureStringSizeF(e.Graphics, Text, Font);
            // Disabled buttons draw their text in a fixed dark gray instead of ForeColor, and the
            // brush is disposed after drawing.
            using (SolidBrush brush = Enabled ? new SolidBrush( ForeColor ) : new SolidBrush(Color.FromArgb(85,85,85)))
            {
                e.Graphics.DrawString( Text , Font, brush, new PointF((Width - sizef.Width) / 2 + 0.5f, (Height - sizef.Height) / 2 + 1f));
            }
        }

        private void init()
        {
            // Flat style with a zero border and transparent hover, press and checked colours keeps
            // the framework from painting its own chrome over the bitmaps.
            this.FlatAppearance.BorderSize = 0;
            this.FlatStyle = FlatStyle.Flat;
            this.BackColor = Color.Transparent;
            this.FlatAppearance.MouseDownBackColor = Color.Transparent;
            this.FlatAppearance.MouseOverBackColor = Color.Transparent;
            this.FlatAppearance.CheckedBackColor = Color.Transparent;

            MouseEnter += new EventHandler(XButton_MouseEnter);
            MouseLeave += new EventHandler(XButton_MouseLeave);
            MouseHover += new EventHandler(XButton_MouseHover);
            MouseDown += new MouseEventHandler(XButton_MouseDown);
            MouseUp += new MouseEventHandler(XButton_MouseUp);
            EnabledChanged += new EventHandler(XButton_EnabledChanged);

            ButtonDisabledImage = Resources.BDisable;
            ButtonUpImage = Resources.BUp;
            ButtonSelectedImage = Resources.BSelected;
            ButtonSelectedOverImage = Resources.BSelectedOver;
            ButtonOverImage = Resources.BOver;
            ButtonDownImage = Resources.BDown;
            GotFocus += new EventHandler(XButton_GotFocus);
        }


        void XButton_GotFocus(object sender, EventArgs e)
        {
            // Tells the base Button it is not the default button, so the framework's own default
            // state stays off and the custom Default property alone controls the look.
            this.NotifyDefault(false);
        }

        void XButton_EnabledChanged(object sender, EventArgs e)
        {
            if (!Enabled)
            {
                BackgroundImage = ButtonDisabledImage;
            }
            else if (this.Default)
            {
                BackgroundImage = ButtonSelectedImage;
            }
            else
            {
                BackgroundImage = ButtonUpImage;
            }
        }

        void XButton_MouseUp(object sender, MouseEventArgs e)
        {
            // After a press the selected-over image is shown whether or not Default is set, until
            // MouseLeave restores Selected or Up.
            BackgroundImage = ButtonSelectedOverImage;
        }

        void XButton_MouseDown(object sender, MouseEventArgs e)
        {
            BackgroundImage = ButtonDownImage;

        }

        void XButton_MouseHover(object sender, EventArgs e)
        {
            if (Default)
            {
                BackgroundImage = ButtonSelectedOverImage;
            }
            else
            {
                BackgroundImage = ButtonOverImage;
            }
        }

        void XButton_MouseLeave(object sender, EventArgs e)
        {
            if (Default)
            {
                BackgroundImage = ButtonSelectedImage;
            }
            else
            {
                BackgroundImage = ButtonUpImage;
            }
        }

        void XButton_MouseEnter(object sender, EventArgs e)
        {
            if (Default)
            {
                BackgroundImage = ButtonSelectedOverImage;
            }
            else
            {
                BackgroundImage = ButtonOverImage;
            }
        }
    }
}

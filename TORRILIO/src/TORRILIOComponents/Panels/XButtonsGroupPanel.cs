/*
 * Builds a panel that lays out the given buttons in a row on a background made of a left cap, a
 * widened middle and a right cap. Init sets up the caps and an empty middle. addButton widens the
 * middle and the panel for each button and moves the right cap to the new right edge. Initmiddle
 * then tiles the middle image to its final width. OnPaint only draws the three prepared images, so
 * the calls must run in the order Init, addButton, Initmiddle.
 */
using System.Windows.Forms;
using System.Drawing;
using torrilio;
using TORRILIO.Dialogs;
using TORRILIO.Common;
namespace TORRILIO.TORRILIOComponents.Panels
{
    public class XButtonsGroupPanel : Panel
    {
        private Rectangle leftRect;
        private Rectangle centerRect;
        private Rectangle rightRect;
        private Image leftImg;
        private Bitmap centerImg;
        private Image rightImg;
        private int buttonCount;
        private int buttonGap = 27;
        public  XButtonsGroupPanel(Button[] buttons)
        {
            Init();
            if (buttons != null)
                foreach (Button button in buttons)
                {
                    addButton(button);
                    this.Controls.Add(button);
                }
            // Must run after every button has been added, because it tiles to the final middle
            // width. With no buttons, the middle stays zero wide and the untiled resource image is
            // kept.
            Initmiddle();
        }
       
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
            // Each image is drawn at its rectangle's location at its own size, so the width of the
            // middle comes from the bitmap that Initmiddle built.
            g.DrawImage(leftImg, leftRect.Location);
            g.DrawImage(centerImg, centerRect.Location);
            g.DrawImage(rightImg, rightRect.Location);
        }
        private void Initmiddle()
        {
            Bitmap tempBmp;
            if (centerRect.Size.Width == 0)
                return;
            tempBmp = new Bitmap(centerRect.Size.Width, centerRect.Size.Height);
            ImageUtils.CreateImageRepeatedly(centerImg, tempBmp, true);
            centerImg = tempBmp;
        }
        private void Init()
        {
            leftImg = torrilio.Properties.Resources.BGbuttons_L;
            leftRect = new Rectangle(new Point(0, 0), leftImg.Size);
            centerImg = torrilio.Properties.Resources.BGbuttons_M;
            centerRect = new Rectangle(new Point(leftRect.Width, 0), new Size(0, centerImg.Height));
            rightImg = torrilio.Properties.Resources.BGbuttons_R;
            // The right cap starts where the left cap ends, and addButton moves it.
            rightRect = new Rectangle(new Point(leftRect.Width, 0), rightImg.Size);
            // The starting width is two left-cap widths, which the first button then widens.
            this.Width = leftRect.Width * 2;
            this.Height = leftRect.Height;
            this.BackColor = System.Drawing.Color.Transparent;
            this.DoubleBuffered = true;
        }
        private void addButton(Button button)
        {
            if (buttonCount == 0)
            {
                // The first button is placed half a left cap in from the left edge and centred
                // vertically. The middle grows by the button width minus a right cap. For example,
                // with 20-pixel caps and an 80-pixel button, the middle becomes 60 and Width
                // becomes 40 + 60 = 100.
                button.Location = new Point(leftRect.Width / 2, (this.Height - button.Height) / 2);
                centerRect.Width += button.Width - rightRect.Width;
                this.Width += centerRect.Width;
            }
            else
            {
                // Later buttons start at the current right edge plus the gap, pulled back by half a
                // left cap. With a 20-pixel cap and Width 140 that is 140 + 27 - 10 = 157.
                button.Location = new Point(this.Width + buttonGap - leftRect.Width / 2, (this.Height - button.Height) / 2);
                centerRect.Width += button.Width + buttonGap;
                this.Width += button.Width + buttonGap;
            }

            // Keeps the right cap flush with the panel's right edge after each button is added.
            rightRect.Location = new Point(this.Width - rightRect.Width, rightRect.Location.Y);
            buttonCount++;
        }

    }
}

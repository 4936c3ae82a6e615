/*
 * Implements a borderless dialog that paints its own framed look and can be dragged by its title
 * strip inside its owner. Nine frame bitmaps are composed into one BackgroundImage on every size
 * change, using a shared middle texture that only ever grows. The close glyph's rectangle is
 * recomputed at the same time. When shown, the dialog disables the parent, captures the parent's
 * now darkened background and centers itself over the parent. That captured image is painted
 * first, so the parent shows through wherever the frame is transparent. A left press on the title
 * strip starts a drag, mouse moves clip the form to a rounded path and keep it inside the parent,
 * and releasing the button ends the drag or closes the dialog.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

using TORRILIO.Common;


namespace TORRILIO.TORRILIOComponents.Forms {
    public class XDialogForm : Form {

        /// <summary>
        /// Shared by every dialog for drawing the title text.
        /// </summary>
        private static Font headerFont = new Font("Arial", 9, FontStyle.Bold, GraphicsUnit.Point);
        /// <summary>
        /// Set when the close glyph is released on, when a subclass button is clicked, and on
        /// Dispose; read through IsClosed.
        /// </summary>
        protected bool closed;
        /// <summary>
        /// The close glyph's left edge lies this many pixels in from the right edge, at topOffset
        /// from the top.
        /// </summary>
        private static int rightOffset = 30;
        private static int topOffset = 16;
        private Rectangle closeRectangle;
        private bool moving;
        private Point mousePrev;
        private Bitmap imageForTransparency;
        private GraphicsPath movingPath;

        /// <summary>
        /// Only used for the first, one-off enlargement of the shared middle texture.
        /// </summary>
        private static Size minimumSize = new Size(500, 300);
        /// <summary>
        /// A press counts as a title-strip grab only when its y lies strictly between barTop and
        /// barBotom.
        /// </summary>
        private int barTop = 5;
        private int barBotom = 31;
        
        private XGrayOutableForm parent;
        private Point headerPoint = new Point(14,12);
 		private Point backHeaderPoint = new Point(14, 13);

        private Region refreshRegion;

        /// <summary>
        /// Static, so only the first dialog created in the process does the initial middle-texture
        /// enlargement.
        /// </summary>
        private static bool initialized = false;

        /// <summary>
        /// Shared by all dialogs and replaced by a larger tiled copy whenever a dialog needs a
        /// bigger middle area.
        /// </summary>
        private static Bitmap middleImage = torrilio.Properties.Resources.IFrame_MM;

        private System.ComponentModel.IContainer components;
        
        /// <summary>
        /// SetBitMaps must run before InitializeComponent, because building the background reads
        /// all nine frame bitmaps.
        /// </summary>
        public XDialogForm(XGrayOutableForm parent) {
            this.Owner = parent;
            this.parent = parent;
            SetBitMaps();
            InitializeComponent();
        }

        public Bitmap TopMiddle { get; set; }

        public Bitmap TopLeft { get; set; }

        public Bitmap TopRight { get; set; }

        public Bitmap BottomRight { get; set; }

        public Bitmap BottomLeft { get; set; }

        public Bitmap BottomMiddle { get; set; }

        public Bitmap MiddleLeft { get; set; }

        public Bitmap MiddleRight { get; set; }

        public Bitmap CloseImage { get; set; }

        public bool IsClosed
        {
            get { return closed; }
        }

        protected override void OnVisibleChanged(EventArgs e) {

            if (Visible && parent != null) {
                if (!parent.Disabled) {
                    parent.Disabled = true;
                }
                // The parent's Disabled setter has just swapped in its darkened snapshot, so that
                // darkened image is what gets copied here.
                this.imageForTransparency = new Bitmap(parent.BackgroundImage, parent.Width, parent.Height);
                // Centers over the parent: with parent Left 100 and Width 800 and a 566-wide
                // dialog, Left becomes 100 + 117 = 217.
                this.Location = new Point(parent.Left + ((parent.Width - Width) / 2), parent.Top + ((parent.Height - Height) / 2));
            } else {
                // Hiding the dialog gives the parent back its normal state through its Disabled
                // setter.
                if (parent != null && parent.Disabled) {
                    parent.Disabled = false;
                }
                if (imageForTransparency != null) {
                    imageForTransparency.Dispose();
                }
            }
            base.OnVisibleChanged(e);
        }

        protected override void OnPaintBackground(PaintEventArgs e) {
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            e.Graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;

            if (this.parent != null && parent.BackgroundImage != null) {
                // Offsetting by parent position minus own position lines up the captured parent
                // image with what lies behind the dialog on screen.
                e.Graphics.DrawImageUnscaled(imageForTransparency,parent.Left - Location.X, parent.Top - Location.Y);
            }
            e.Graphics.DrawImage(this.BackgroundImage, new Point(0, 0));
            e.Graphics.DrawImage(CloseImage, this.closeRectangle);

            e.Graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            using (SolidBrush light = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(230, 230, 230)))
            using (SolidBrush dark = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(36, 36, 34))) {
                // The light copy, one pixel lower, is drawn first and the dark copy over it,
                // giving the title an embossed edge.
                e.Graphics.DrawString(this.Text, headerFont, light, backHeaderPoint);
                e.Graphics.DrawString(this.Text, headerFont, dark, headerPoint);
            }
        }

        protected override void Dispose(bool disposing) {
            // Set before disposal so IsClosed reports true for a disposed dialog.
            closed = true;
            if (disposing && components != null) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void SetBitMaps() {
            TopMiddle = torrilio.Properties.Resources.IFrame_TM;
            TopLeft = torrilio.Properties.Resources.IFrame_TL;
            TopRight = torrilio.Properties.Resources.IFrame_TR;
            BottomRight = torrilio.Properties.Resources.IFrame_BR;
            BottomLeft = torrilio.Properties.Resources.IFrame_BL;
            BottomMiddle = torrilio.Properties.Resources.IFrame_BM;
            MiddleLeft = torrilio.Properties.Resources.IFrame_ML;
            MiddleRight = torrilio.Properties.Resources.IFrame_MR;
            CloseImage = torrilio.Properties.Resources.IFrame_x;
        }

        private void Initialize() {
            // Runs its body once per process; every later dialog returns at once.
            if (initialized) {
                return;
            }
            initialized = true;
            InitMiddleImage(minimumSize.Width, minimumSize.Height);
        }

        /// <summary>
        /// At this point the form still has its default size, so the background built here is
        /// replaced as soon as SizeChanged fires with the real size.
        /// </summary>
        private void InitializeComponent() {
            SuspendLayout();
            DoubleBuffered = true;
            BackColor = System.Drawing.Color.Black;
            Initialize();
            InitBackGroundImage();
            FormBorderStyle = FormBorderStyle.None;
            Name = "DialogForm";
            MouseUp += new MouseEventHandler(DialogForm_MouseUp);
            SizeChanged += new EventHandler(DialogForm_SizeChanged);
            MouseDown += new MouseEventHandler(DialogForm_MouseDown);
            StartPosition = FormStartPosition.Manual;
            ResumeLayout(false);
        }

        protected override void OnMouseMove(MouseEventArgs e) {
            base.OnMouseMove(e);
            if (moving) {
                if (refreshRegion == null) {
                    // During a drag the form is clipped to the rounded movingPath, so only that
                    // shape is visible.
                    Region = new Region(movingPath);
                }
                // Screen mouse position minus the grab offset gives the dialog's new top-left
                // corner.
                Point p = Control.MousePosition;
                p.X = p.X - mousePrev.X;
                p.Y = p.Y - mousePrev.Y;

                if (parent != null) {
                    // Clamping keeps the dialog at least 14 px from the parent's left, 33 from its
                    // top, 9 from its right and 5 from its bottom. Example: parent Left 100, grab
                    // offset 50, mouse at screen x 120 gives p.X 70, which is raised to 114. The
                    // grab offset then takes the mouse's current position in the form.
                    if (p.X < parent.Left + 14) {
                        p.X = parent.Left + 14;
                        mousePrev.X = e.X;
                    }
                    if (p.Y < parent.Top + 33) {
                        p.Y = parent.Top + 33;
                        mousePrev.Y = e.Y;
                    }
                    if (p.X + Width + 9 > parent.Right) {
                        p.X = parent.Right - Width - 9;
                        mousePrev.X = e.X;
                    }
                    if (p.Y + Height + 5 > parent.Bottom) {
                        p.Y = parent.Bottom - Height - 5;
                        mousePrev.Y = e.Y;
                    }
                    Location = p;
                    // The parent converts this to its own client coordinates and repaints only
                    // when the position changed.
                    parent.UpdateChildShadow(Location);
                } else {
                    Location = p;
                }
            }
        }

        protected override void OnLostFocus(EventArgs e) {
            base.OnLostFocus(e);
            // Losing focus or letting the mouse leave the form ends any drag.
            moving = false;
        }

        protected override void OnMouseLeave(EventArgs e) {
            moving = false;
            base.OnMouseLeave(e);
        }

        private void DialogForm_MouseDown(object sender, MouseEventArgs e) {
            if (e.Button == System.Windows.Forms.MouseButtons.Left) {
                Point p = e.Location;
                // Presses on the close glyph are left for MouseUp.
                if (p.Y > barTop && p.Y < barBotom && !closeRectangle.Contains(p)) {
                    Refresh();
                    // Parent is the Windows Forms container property, distinct from the owner held
                    // in the parent field.
                    if (Parent != null) {
                        Parent.Refresh();
                    }
                    mousePrev = p;
                    moving = true;
                    if (parent != null) {
                        // Hands the composed frame image to the owner, which paints it as this
                        // dialog's shadow while the drag lasts.
                        parent.SetChildShadow(BackgroundImage);
                    }
                }
            }
        }

        private void DialogForm_MouseUp(object sender, MouseEventArgs e) {
            moving = false;
            if (e.Button == System.Windows.Forms.MouseButtons.Left) {
                Point p = e.Location;
                // Releasing over the close glyph hides the dialog and marks it closed, and no
                // press on the glyph is needed first.
                if (closeRectangle.Contains(p)) {
                    Visible = false;
                    closed = true;
                }
                // Still visible means the drag ended normally, so the shadow is cleared and the
                // full rectangular region restored.
                if (Visible) {
                    refreshRegion = null;
                    if (parent != null) {
                        parent.SetChildShadow(null);
                    }
                    Region = null;
                    Invalidate();
                }
            }
        }

        private void DialogForm_SizeChanged(object sender, EventArgs e) {
            InitBackGroundImage();
            // Inset 8 px left and top, and ending 14 px from the right and 18 px from the bottom.
            // For a 566 by 300 form this gives (8, 8, 544, 274).
            Rectangle r = new Rectangle(8, 8, Width - 22, Height - 26);
            // Bottom corners are rounded with a vertical radius of 10 and a horizontal radius of
            // 11.
            movingPath = GetPath(new Point(r.Location.X, r.Location.Y), new Point(r.Location.X - 1 + r.Width, r.Location.Y), new Point(r.Location.X - 1 + r.Width, r.Location.Y + r.Height), new Point(r.Location.X + 1, r.Location.Y + r.Height), 10, 11);
        }

        /// <summary>
        /// Composes the frame: the four corners are drawn as they are, and each edge strip is
        /// filled from its tile by ImageUtils.CreateImageRepeatedly and drawn between the corners.
        /// </summary>
        private void InitBackGroundImage() {
            Bitmap background = new Bitmap(Width, Height);
            
	        Graphics gr = Graphics.FromImage(background);

            gr.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            gr.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;

	        //corners
	        gr.DrawImage(TopLeft, new Rectangle(new Point(0, 0), TopLeft.Size));
	        gr.DrawImage(TopRight, new Rectangle(new Point(Width - TopRight.Width, 0), TopRight.Size));
	        gr.DrawImage(BottomLeft, new Rectangle(new Point(0, Height - BottomLeft.Height), BottomLeft.Size));
	        gr.DrawImage(BottomRight, new Rectangle(new Point(Width - BottomRight.Width, Height - BottomRight.Height), BottomRight.Size));
	
	        //TOP MIDDLE
	        int w = Width - TopLeft.Width - TopRight.Width;
	        int h = TopMiddle.Height;
	        Bitmap image = new Bitmap(w, h);
	        ImageUtils.CreateImageRepeatedly(TopMiddle, image, true);
	        gr.DrawImage(image, new Point(TopLeft.Width, 0));
	        image.Dispose();
	
	        //BOTTOM MIDDLE
	        w = Width - BottomLeft.Width - BottomRight.Width;
	        h = BottomMiddle.Height;
	        image = new Bitmap(w, h);
	        ImageUtils.CreateImageRepeatedly(BottomMiddle, image, true);
	        gr.DrawImage(image, new Point(BottomLeft.Width, Height - h));
	        image.Dispose();
	
	        //MIDDLE LEFT
	        w = MiddleLeft.Width;
	        h = Height - TopLeft.Height - BottomLeft.Height;
	        image = new Bitmap(w, h);
    	    ImageUtils.CreateImageRepeatedly(MiddleLeft, image, false);
	        gr.DrawImage(image, new Point(0, TopLeft.Height));
	        image.Dispose();
	        
            //MIDDLE RIGHT
	        w = MiddleRight.Width;
	        h = Height - TopRight.Height - BottomRight.Height;
	        image = new Bitmap(w, h);
            ImageUtils.CreateImageRepeatedly(MiddleRight, image, false);
	        gr.DrawImage(image, new Point(Width - w, TopRight.Height));
	        image.Dispose();

	        //MIDDLE
            Size s = new Size(Width - MiddleLeft.Width - MiddleRight.Width, Height - TopMiddle.Height - BottomMiddle.Height);
	        // The whole shared texture is drawn scaled into the middle rectangle, so it must first
	        // be at least that large.
	        InitMiddleImage(s.Width, s.Height);
            gr.DrawImage(middleImage, new Rectangle(new Point(TopLeft.Width,TopLeft.Height), s));
	
	        // Recomputed here because it depends on the current Width.
	        closeRectangle = new Rectangle(Width - rightOffset, topOffset, CloseImage.Width, CloseImage.Height);
	        gr.Dispose();
	        // The old background is disposed only after the new one is assigned, so the form never
	        // holds a disposed image.
	        Image previous = BackgroundImage;
	        BackgroundImage = background;
	        if (previous != null) {
	            previous.Dispose();
	        }
        }

        /// <summary>
        /// Grows the shared texture by tiling, first to the needed width and then to the needed
        /// height, and never shrinks it. Example: a 100 by 100 texture asked for 500 by 300 becomes
        /// 500 by 100, then 500 by 300.
        /// </summary>
        private static void InitMiddleImage(int width, int height) {
            if (middleImage.Width < width) {
                Bitmap image = new Bitmap(width, middleImage.Height);
                ImageUtils.CreateImageRepeatedly(new Bitmap(middleImage, middleImage.Width, middleImage.Height), image, true);
                middleImage = image;
            }
            if (middleImage.Height < height) {
                Bitmap image = new Bitmap(middleImage.Width, height);
                ImageUtils.CreateImageRepeatedly(new Bitmap(middleImage, middleImage.Width, middleImage.Height), image, false);
                middleImage = image;
            }
        }

        /// <summary>
        /// Builds a shape with a square top edge and square top corners, straight sides, and
        /// quarter-ellipse bottom corners of w by h. It starts at p1 and closes back there along
        /// the left side.
        /// </summary>
        private GraphicsPath GetPath(Point p1, Point p2, Point p3, Point p4, int h, int w) {
            GraphicsPath path = new GraphicsPath();
            path.AddLine(new Point(p1.X, p1.Y), new Point(p2.X, p2.Y));
            path.AddLine(new Point(p2.X, p2.Y), new Point(p3.X, p3.Y - h));
            path.AddArc(new Rectangle(new Point(p3.X - 2 * w, p3.Y - 2 * h), new Size(2 * w, 2 * h)), 0, 90);
            path.AddLine(new Point(p3.X - w, p3.Y), new Point(p4.X + w, p4.Y));
            path.AddArc(new Rectangle(new Point(p4.X - 1, p3.Y - 2 * h), new Size(2 * w, 2 * h)), 90, 90);
            path.AddLine(new Point(p4.X, p4.Y - h), new Point(p1.X, p1.Y));
            return path;
        }

        /**
         * Brings the parent to front if activated.
         * Prevents bugs when this form is activated by clicking it.
         */
        protected override void OnActivated(EventArgs e) {
            if (Parent != null) {
                Parent.BringToFront();
            }
            base.OnActivated(e);
        }
        
    }
}

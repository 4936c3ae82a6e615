/*
 * Implements a main window that can be grayed out behind a modal child. Setting Disabled snapshots
 * the form, darkens the snapshot, shows it as the background and hides the child controls;
 * clearing Disabled restores them along with the size limits. While disabled, the form paints only
 * that snapshot plus the dragged child's image, ignores WM_CLOSE, refuses titlebar moves and
 * passes focus to an owned form. Each loaded instance is registered under its window handle in a
 * static table, so Current can find the foreground one and otherwise falls back to the last loaded
 * form.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

using TORRILIO.Common;

namespace TORRILIO.TORRILIOComponents.Forms {
    public partial class XGrayOutableForm : Form {

        /// <summary>
        /// Byte offsets inside a 32bppArgb pixel, which is stored in memory as blue, green, red,
        /// alpha.
        /// </summary>
        private const int Blue = 0;
        private const int Green = 1;
        private const int Red = 2;

        [DllImport("user32.dll", EntryPoint = "GetForegroundWindow")]
        private static extern int GetForegroundWindow();

        // This constant to catch a mouse click on titlebar
        private const int WM_SYSCOMMAND = 274;

        // a Const for titlebar drags
        private const int SC_MOVE = 61456;

        private const int WM_CLOSE = 16;

        /// <summary>
        /// Visibility each top-level child had before disabling, so it can be restored exactly.
        /// </summary>
        private Dictionary<Control, bool> states;

        /// <summary>
        /// Static registry keyed by window handle; entries are added in OnLoad and removed in
        /// Dispose.
        /// </summary>
        private static Dictionary<int, XGrayOutableForm> gWindows = new Dictionary<int, XGrayOutableForm>();

        private static XGrayOutableForm lastLoaded = null;

        private Image savedBackGround;

        /// <summary>
        /// True while the setter builds the snapshot, so OnPaintBackground already paints the
        /// darkened image before disabled is set.
        /// </summary>
        private bool disabling;

        private Size prevMax;

        private Size prevMin;

        private bool prevMaxBox;

        private bool disabled;

        /*
         * This is for drawing the shadow for the child forms.
         */
        private Image imageforShadow;

        /// <summary>
        /// Where the child's shadow is painted, in this form's client coordinates.
        /// </summary>
        private Point shadowLocation;

        public XGrayOutableForm() {
            states = new Dictionary<Control, bool>();
            this.DoubleBuffered = true;
            this.Movable = true;
        }


        /// <summary>
        /// true snapshots and darkens the form, hides all child controls, locks the size and turns
        /// off maximize. false restores all of that. Setting true again while disabled, or false
        /// while enabled, changes nothing.
        /// </summary>
        public bool Disabled {
            get { return disabled; }
            set {
                /*
                 * enabled to disabled
                 */
                if (value) {
                    if (!disabled) {
                        Bitmap bitmap = new Bitmap(Width, Height);

                        // Captured while the child controls are still visible, so they appear in
                        // the grayed image.
                        DrawToBitmap(bitmap, new Rectangle(0, 0, Width, Height));

                        disabling = true;
                        // Example: a pixel of (200, 200, 200) becomes red 48, green 48, blue 55.
                        // Any channel at or below its offset drops to 0, and blue is lowered
                        // slightly less.
                        ChangeBrightness(bitmap, -152, -152, -145);
                        savedBackGround = BackgroundImage;
                        BackgroundImage = bitmap;

                        states = new Dictionary<Control, bool>();

                        foreach (Control c in Controls) {
                            states[c] = c.Visible;
                            c.Visible = false;
                        }
                        // Forces an immediate repaint with the gray background before the size
                        // limits are changed.
                        Update();
                        prevMin = MinimumSize;
                        prevMax = MaximumSize;
                        // Setting minimum and maximum to the current size stops any resizing.
                        MinimumSize = Size;
                        MaximumSize = Size;
                        prevMaxBox = MaximizeBox;
                        MaximizeBox = false;
                    }
                }
                /*
                 * disabled to enabled
                 */
                else if (disabled) {
                    foreach (Control c in Controls) {
                        try {
                            // A control added while disabled has no saved state; it is logged and
                            // left as it is.
                            c.Visible = states[c];
                        }
                        catch (KeyNotFoundException e) {
                            if (TORRILIOApplication.log.IsErrorEnabled) {
                                TORRILIOApplication.log.Error(e.Message, e);
                            }
                        }
                    }
                    Image greyed = BackgroundImage;
                    BackgroundImage = savedBackGround;
                    // The darkened snapshot is no longer referenced once the saved background is
                    // back.
                    greyed.Dispose();
                    MinimumSize = prevMin;
                    MaximumSize = prevMax;
                    MaximizeBox = prevMaxBox;
                    imageforShadow = null;
                }
                disabling = false;
                disabled = value;
                Movable = !value;
            }
        }

        public static XGrayOutableForm Current {
            get {
                int wId = GetForegroundWindow();
                XGrayOutableForm parent;
                try {
                    // If the foreground window is not a registered form, the lookup throws and the
                    // catch falls back to lastLoaded.
                    parent = gWindows[wId];
                    if (parent == null) {
                        parent = lastLoaded;
                    }
                }
                catch (Exception e) {
                    if (TORRILIOApplication.log.IsWarnEnabled) {
                        TORRILIOApplication.log.Warn("The GrayOutableForm wasn't found. Taking the last loaded.", e);
                    }
                    parent = lastLoaded;
                }
                return parent;
            }
        }

        public void UpdateChildShadow(Point location) {
            Point p = PointToClient(location);
            // Repaints only when the position really changed, avoiding a refresh on every mouse
            // move that keeps the same spot.
            if (!p.Equals(shadowLocation)) {
                shadowLocation = p;
                Refresh();
            }
        }

        public void SetChildShadow(Image imageforShadow) {
            this.imageforShadow = imageforShadow;
        }

        protected override void OnLoad(EventArgs e) {
            gWindows.Add((int)Handle, this);
            lastLoaded = this;
            base.OnLoad(e);
        }

        protected override void OnPaintBackground(PaintEventArgs e) {
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            e.Graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;

            if (disabled || disabling) {

                if (BackgroundImage != null) {

                    // Screen position of the client origin; drawing at Left minus that origin
                    // shifts the whole-window snapshot so its frame part falls outside the client
                    // area. Example: Left 100 with the client origin at x 108 draws at -8.
                    Point p = RectangleToScreen(new Rectangle(0, 0, 1, 1)).Location;
                    e.Graphics.DrawImageUnscaled(BackgroundImage, Left - p.X, Top - p.Y);
                    if (imageforShadow != null) {
                        e.Graphics.DrawImage(imageforShadow, shadowLocation);
                    }
                }

            }
            else {
                base.OnPaintBackground(e);
            }
        }

        /*
         * Blocks moving the form by its titlebar while it is not movable
         * and closing it while it is disabled.
         */
        protected override void WndProc(ref Message message) {
            if (!Movable) {
                if (message.Msg == WM_SYSCOMMAND) {
                    // Check if it's a move event. SC_MOVE  = 61456
                    if ((message.WParam.ToInt32() & 0xfff0) == SC_MOVE) {
                        return;
                    }
                }
            }
            if (disabled && message.Msg == WM_CLOSE) {
                return;
            }
            base.WndProc(ref message);
        }

        protected override void Dispose(bool disposing) {
            try {
                gWindows.Remove((int)Handle);
            }
            catch (ArgumentNullException e) {
                if (TORRILIOApplication.log.IsErrorEnabled) {
                    TORRILIOApplication.log.Error(e.Message, e);
                }
            }
            catch (ObjectDisposedException) {
                // Mono's Application.Exit disposes a form that Close already disposed.
            }
            base.Dispose(disposing);
        }

        /**
         * Moves the focus back to the child forms if the parent gets it.
         */
        protected override void OnGotFocus(EventArgs e) {
            base.OnGotFocus(e);
            // Focus goes to the last entry of OwnedForms, so a click on the grayed form lands back
            // in the dialog.
            if (Disabled && OwnedForms != null && OwnedForms.Length > 0) {
                OwnedForms[OwnedForms.Length - 1].Focus();
            }
        }

        /// <summary>
        /// Adds the given amounts to each pixel's red, green and blue bytes, clamped to 0..255.
        /// </summary>
        private static void ChangeBrightness(Bitmap bitmap, int red, int green, int blue) {
            Rectangle area = new Rectangle(0, 0, bitmap.Width, bitmap.Height);
            // Locking as 32bppArgb makes every pixel four bytes, matching the loop's step of 4.
            // Alpha is left untouched.
            System.Drawing.Imaging.BitmapData data = bitmap.LockBits(area, System.Drawing.Imaging.ImageLockMode.ReadWrite, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            byte[] pixels = new byte[data.Stride * data.Height];
            Marshal.Copy(data.Scan0, pixels, 0, pixels.Length);
            for (int i = 0; i < pixels.Length; i += 4) {
                // Clamped to 0..255; for example 100 plus -152 gives -52, which becomes 0.
                pixels[i + Blue] = (byte)Math.Max(0, Math.Min(255, pixels[i + Blue] + blue));
                pixels[i + Green] = (byte)Math.Max(0, Math.Min(255, pixels[i + Green] + green));
                pixels[i + Red] = (byte)Math.Max(0, Math.Min(255, pixels[i + Red] + red));
            }
            Marshal.Copy(pixels, 0, data.Scan0, pixels.Length);
            bitmap.UnlockBits(data);
        }

        /// <summary>
        /// False while disabled; WndProc then drops titlebar move commands.
        /// </summary>
        private bool Movable { get; set; }
    }
}

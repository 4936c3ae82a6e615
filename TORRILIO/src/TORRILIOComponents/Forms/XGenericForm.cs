using System;
using System.Drawing;
using System.Windows.Forms;
using System.Collections.Generic;
using TORRILIO.TORRILIOComponents.Menus;
using TORRILIO.Dialogs;
using TORRILIO.Common;

namespace TORRILIO.TORRILIOComponents.Forms
{
    /// <summary>
    /// Defines a base class for application's main window
    /// </summary>
    public abstract class XGenericForm : XGrayOutableForm
    {
        /// <summary>
        /// Releases the unmanaged resources used by the form and optionally releases the
        /// managed resources.
        /// </summary>
        /// <param name="disposing">true to release both managed and unmanaged resources; false to release only unmanaged
        /// resources.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        #region Protected fields
        /// <summary>
        /// Main menu's menu items
        /// </summary>
        protected XMenuItem helpToolStripMenuItem;
        /// <summary>
        /// Main menu control
        /// </summary>
        protected MenuStrip menuStrip;
        #endregion
        #region Private fields
        /// <summary>
        /// About menu item
        /// </summary>
        private XMenuItem aboutToolStripMenuItem;
        /// <summary>
        /// Contains the initialization code
        /// </summary>
        private System.ComponentModel.IContainer components;
        #endregion
        #region Class Functionality
        /// <summary>
        /// Initializes a new instance of the <see cref="XGenericForm" /> class.
        /// </summary>
        public XGenericForm()
        {
            // This runs inside the base constructor, so a derived InitMenu override runs before
            // the derived constructor body; overrides must not rely on fields that the derived
            // constructor sets.
            InitializeComponent();
        }

        /// <summary>
        /// Draws a table for main form
        /// </summary>
        /// <returns>Table title image</returns>
        protected abstract Image DefineTableTitle(float titleWidth);

        /// <summary>
        /// Initialize window components
        /// </summary>
        protected void InitializeComponent()
        {            
            InitWindow();
            InitMenu();
        }

        /// <summary>
        /// Creates a menu item
        /// </summary>
        /// <param name="name">Menu item name.</param>
        /// <param name="keys">Keys to access menu item.</param>
        /// <returns></returns>
        protected XMenuItem CreateMenuItem(string name, Keys keys)
        {
            XMenuItem result = new XMenuItem(name);
            // Register menu item key accelerator.
            result.ShortcutKeys = keys;
            result.AutoSize = false;
            result.Name = name;
            // Width = left text shift + measured text + right text shift. Point + Size gives a
            // Point, so only its X is used; the height is fixed at 22 below.
            var size = WidgetSettings.menuDropDownTextLocationShift + ImageUtils.GetStringSize(name, result.Font).ToSize() + WidgetSettings.menuDropDownTextRightShift;
            result.Size = new Size(size.X, 22);
            return result;
        }

        /// <summary>
        /// Creates all items of main menu
        /// </summary>
        protected virtual void InitMenu()
        {            
            // "About" menu item
            aboutToolStripMenuItem = CreateMenuItem("About", Keys.A | Keys.Alt);
            aboutToolStripMenuItem.Click += aboutToolStripMenuItem_Click;
            // Help menu item
            helpToolStripMenuItem = CreateMenuItem("Help", Keys.H | Keys.Alt);
            // Help is only created here and never added to menuStrip; a derived form places it
            // (MainForm adds it between its own items).
            helpToolStripMenuItem.DropDownItems.AddRange(new ToolStripItem[] { aboutToolStripMenuItem });
            // Initialize menu
            menuStrip = new XMenuStrip();
            Controls.Add(menuStrip);
            MainMenuStrip = menuStrip;
        }

        /// <summary>
        /// Configures main window
        /// </summary>
        public void InitWindow()
        {            
            // Background initialization        
            BackColor = Color.Red;
            // The canvas is sized once from the primary screen at construction and is not rebuilt
            // if the screen changes.
            var canvas = new Bitmap(System.Windows.Forms.Screen.PrimaryScreen.Bounds.Width, System.Windows.Forms.Screen.PrimaryScreen.Bounds.Height);
            var tempBitmap = new Bitmap(torrilio.Properties.Resources.BG2000x1400, torrilio.Properties.Resources.BG2000x1400.Width, torrilio.Properties.Resources.BG2000x1400.Height);
            // The resource is stretched only when it is smaller than the screen in either
            // dimension. It is then resized to exactly the screen size, so its aspect ratio is not
            // kept.
            if (tempBitmap.Width < canvas.Width || tempBitmap.Height < canvas.Height)
            {
                Bitmap resource = tempBitmap;
                tempBitmap = new Bitmap(tempBitmap, canvas.Size);
                resource.Dispose();
            }

            // These offsets centre the resource on the canvas, and the image is drawn a further 60
            // px up. Example: resource 2000x1400 on a 1920x1080 screen gives deltas 40 and 160, so
            // it is drawn at (-40, -220).
            int widthDelta = (tempBitmap.Width - Screen.PrimaryScreen.Bounds.Width) / 2;
            int heightDelta = (tempBitmap.Height - Screen.PrimaryScreen.Bounds.Height) / 2;
            var g = Graphics.FromImage(canvas);
            g.DrawImage(tempBitmap, new Point(-widthDelta, -heightDelta - 60));
            g.Dispose();
            tempBitmap.Dispose();
            BackgroundImage = canvas;
            BackgroundImageLayout = ImageLayout.Center;
            ClientSize = new Size(1250, 690);
            MinimumSize = new Size(1000, 562);
            // The window can never grow past the primary screen, which is the area the background
            // canvas covers.
            MaximumSize = Screen.PrimaryScreen.Bounds.Size;
            Text = "Machine Pool Editor";
            Name = "Machine Pool Editor";
            Icon = new Icon(torrilio.Properties.Resources.T, new Size(20, 20));
            Paint += MainWindowPaint;
            // Double buffering avoids flicker while the title lines and label are painted over the
            // background.
            SetStyle(ControlStyles.OptimizedDoubleBuffer, true);
        }

        /// <summary>
        /// Shows "About" window
        /// </summary>
        /// <param name="sender">Sender object</param>
        /// <param name="e">Event arguments</param>
        private void aboutToolStripMenuItem_Click(object sender, EventArgs e)
        {
            XDialogs.ShowAboutDialog(this);
        }

        /// <summary>
        /// Draws label near data grid
        /// </summary>
        /// <param name="sender">Sender object</param>
        /// <param name="e">Event paramaters</param>
        private void MainWindowPaint(object sender, PaintEventArgs e)
        {
            // Skip drawing when the client area has nearly collapsed. DefineTableTitle makes a
            // bitmap ClientSize.Width - 60 wide, and Bitmap rejects a width of zero or less.
            if (ClientSize.Width < 10)
            {
                return;
            }
            
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            e.Graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
            e.Graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;

            // Draws "Systems" label
            using (var systemsLabelFont = new System.Drawing.Font("Arial", 10f, FontStyle.Bold | FontStyle.Italic, GraphicsUnit.Point, ((byte)(204))))
            {
                PointF systemsLabelLocation = new PointF(72, 48);
                float systemLabelWidth = ImageUtils.GetStringSize("Systems", systemsLabelFont).Width;
                // The title image starts at x 30. Its lines leave a gap for the "Systems" label drawn
                // at x 72 below.
                using (Image title = DefineTableTitle(systemLabelWidth))
                {
                    e.Graphics.DrawImage(title, 30, 49);
                }
                e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                e.Graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                e.Graphics.DrawString("Systems", systemsLabelFont, Brushes.Black, systemsLabelLocation);
            }
        }
        #endregion
    }
}

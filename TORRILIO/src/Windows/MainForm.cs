/*
 * Builds the machine pool editor's main window on top of the generic form. The base constructor
 * runs the overridden InitMenu first, adding the File menu next to Help. The constructor then
 * builds two drop-down context menus and finally the systems table and its controller. The menu
 * and context actions all go through that controller, and the add, revalidate and remove actions
 * may show a note dialog afterwards. OnPaint adds a file label and the repository path near the
 * bottom edge.
 */
using System;
using System.IO;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using TORRILIO.Common;
using TORRILIO.TORRILIOComponents.Forms;
using TORRILIO.TORRILIOComponents.Menus;
using TORRILIO.TORRILIOComponents.Tables;
using TORRILIO.DataModel;
using TORRILIO.Dialogs;

namespace TORRILIO.Windows
{
    /// <summary>
    /// Defines machine pool editor main window
    /// </summary>
    internal class MainForm : XGenericForm
    {
        #region Private fields
        /// <summary>
        /// Menu item for exiting application
        /// </summary>
        private XMenuItem closeToolStripButton;
        /// <summary>
        /// "Systems" table
        /// </summary>
        private XSystemsTable table;
        /// <summary>
        /// Table controller
        /// </summary>
        private SystemTableController controller;
        /// <summary>
        /// File menu item
        /// </summary>
        private XMenuItem fileToolStripMenuItem;
        /// <summary>
        /// "add system" menu item
        /// </summary>
        private XMenuItem addSystem;
        /// <summary>
        /// Add system context menu item
        /// </summary>
        private XMenuItem addSystemContextMenu;
        /// <summary>
        /// add system context menu
        /// </summary>
        private XMenuDropDown addSystemContext;
        /// <summary>
        /// Switch createMirrorSnapshots parameter
        /// </summary>
        private XMenuItem switchCreateMirrorSnapshots;
        /// <summary>
        /// System context menu item
        /// </summary>
        private XMenuDropDown systemContext;
        #endregion

        #region Class Methods
        /// <summary>
        /// Initializes a new instance of the <see cref="MainForm" /> class.
        /// </summary>
        public MainForm()
        {
            // This runs after the base constructor has already built the menus. It must come
            // before InitTable, which hands both context menus to the table.
            InitContextMenu();
            InitTable();
        }

        /// <summary>
        /// Creates items of main menu
        /// </summary>
        protected override void InitMenu()
        {
            // The base call creates menuStrip and helpToolStripMenuItem, which the AddRange below
            // relies on.
            base.InitMenu();
            // "Add system" menu item
            addSystem = CreateMenuItem("New System", Keys.N | Keys.Alt);
            addSystem.Margin = new Padding(0, 15, 0, 0);
            addSystem.Click += addSystem_Click;
            // "Exit" menu item
            closeToolStripButton = CreateMenuItem(@"Exit" + '\t' + "Alt-F4", Keys.None);
            closeToolStripButton.Click += closeToolStripButton_Click;
            // "File" menu item
            fileToolStripMenuItem = CreateMenuItem("File", Keys.F | Keys.Alt);
            fileToolStripMenuItem.DropDownItems.AddRange(new ToolStripItem[] { addSystem, new XMenuItemSeparator(XMenuItemSeparator.XStyle.BetweenMenus), closeToolStripButton });
            menuStrip.SuspendLayout();
            // The top strip order is File, separator, Help, and then a trailing bar-style
            // separator.
            menuStrip.Items.AddRange(new ToolStripItem[] { fileToolStripMenuItem, new XMenuItemSeparator(XMenuItemSeparator.XStyle.BetweenMenus), helpToolStripMenuItem, new XMenuItemSeparator(XMenuItemSeparator.XStyle.AfterMenus) });
            menuStrip.ResumeLayout();
        }

        /// <summary>
        /// Draws table for main form
        /// </summary>
        /// <returns> Left side table image</returns>
        protected override Image DefineTableTitle(float titleWidth)
        {
            // Draw leftSide table
            int width = ClientSize.Width - 60;
            // The base paint handler draws this bitmap at x = 30, so subtracting 60 leaves a 30
            // pixel margin on each side. For the initial 1250 pixel client width, the bitmap is
            // 1190 wide and spans x 30 to 1220.
            Image leftSideTable = new Bitmap(width, WidgetSettings.bitmapTitleHeight);
            var g = Graphics.FromImage(leftSideTable);
            // First line in title (system part)
            var firstLineLocation = new Point(0, WidgetSettings.firstLineTitleY);
            var secondLineLocation = new Point(0, WidgetSettings.secondLineTitleY);
            var firstLineEnd = new Point(WidgetSettings.firstLineWidth, WidgetSettings.firstLineTitleY);
            var secondLineEnd = new Point(WidgetSettings.firstLineWidth, WidgetSettings.secondLineTitleY);
            g.DrawLine(Pens.Black, firstLineLocation, firstLineEnd);
            // Second line in title(system part)
            g.DrawLine(Pens.Black, secondLineLocation, secondLineEnd);
            // First line in title(rest)
            var firstLineSecondEnd = new Point((firstLineEnd.X + (int)titleWidth + WidgetSettings.rightShift), firstLineEnd.Y);
            // Each line breaks after firstLineWidth and resumes titleWidth + rightShift pixels
            // later. This leaves a gap for the "Systems" label, whose measured width arrives as
            // titleWidth.
            var secondLineSecondEnd = new Point((secondLineEnd.X + (int)titleWidth + WidgetSettings.rightShift), secondLineEnd.Y);
            var firstLineEndRest = new Point(width, WidgetSettings.firstLineTitleY);
            var secondLineEndRest = new Point(width, WidgetSettings.secondLineTitleY);
            g.DrawLine(Pens.Black, firstLineSecondEnd, firstLineEndRest);
            // Second line in title(rest)
            g.DrawLine(Pens.Black, secondLineSecondEnd, secondLineEndRest);
            g.Dispose();
            // The caller disposes the returned bitmap after drawing it, so a new one is built on
            // every paint.
            return leftSideTable;
        }

        /// <summary>
        /// Paints addition info associated with the application
        /// </summary>
        /// <param name="e">Event arguments.</param>
        protected override void OnPaint(PaintEventArgs e)
        {
            // Paint additional info text
            base.OnPaint(e);
            // lP is the client origin in screen coordinates. lP.Y - Location.Y is therefore the
            // height of the frame above the client area.
            Point lP = this.RectangleToScreen(new Rectangle(0, 0, 1, 1)).Location;
            // Height is the outer window height, so Height + delta places the text 31 pixels above
            // the bottom of the frame, measured from the client top. For example, with Height 729
            // and a 31 pixel top frame, the text is drawn at y = 667.
            int delta = -(lP.Y - Location.Y) - 31;
            e.Graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            e.Graphics.DrawString("Filename", WidgetSettings.XFileLabelFont, Brushes.Black, new Point(28, Height + delta));
            e.Graphics.DrawString(BaseTORRILIOApplication.Repository, WidgetSettings.PathFont, Brushes.Black, new Point(83, Height + delta));
        }

        /// <summary>
        /// Initializes context menu as title, and system table is empty, or as context, if something is selected
        /// </summary>
        private void InitContextMenu()
        {
            addSystemContextMenu = CreateMenuItem("New System", Keys.N | Keys.Alt);
            addSystemContextMenu.Margin = new Padding(0, 15, 0, 0);
            addSystemContextMenu.Click += addSystem_Click;
            // A single "New System" item that shares addSystem_Click with the File menu entry.
            addSystemContext = new XMenuDropDown();
            // The size is set before items are added because XMenuDropDown's ItemAdded handler
            // widens narrower items to the drop-down width. It also grows the height by each added
            // item, starting from 32.
            addSystemContext.Size = new Size(144, 32);
            addSystemContext.Items.Add(addSystemContextMenu);

            systemContext = new XMenuDropDown();
            systemContext.Size = new Size(225, 32);
            systemContext.Opening += systemContext_opening;

            var revalidateContextMenu = CreateMenuItem(torrilio.Properties.Resources.Str_Revalidate, Keys.None);
            revalidateContextMenu.Margin = new Padding(0, 15, 0, 0);
            revalidateContextMenu.Click += validate_Click;
            var removeContextMenu = CreateMenuItem(torrilio.Properties.Resources.Str_Remove, Keys.None);
            removeContextMenu.Click += remove_Click;
            switchCreateMirrorSnapshots = CreateMenuItem(torrilio.Properties.Resources.Str_EnableCreateMirrorSnapshots, Keys.None);
            
            systemContext.Items.Add(revalidateContextMenu);
            systemContext.Items.Add(removeContextMenu);
            systemContext.Items.Add(switchCreateMirrorSnapshots);
            switchCreateMirrorSnapshots.Click += switchCreateMirrorSnapshots_click;
        }

        private void systemContext_opening(object sender, EventArgs e)
        {
            // Before the menu opens, the toggle's label is relabelled from the controller's
            // current status. The item then offers "disable" when snapshots are on and "enable"
            // when they are off.
            if (controller.GetCreateMirrorSnapshotsStatus())
            {
                switchCreateMirrorSnapshots.Text = torrilio.Properties.Resources.Str_DisableCreateMirrorSnapshots;
            }
            else
            {
                switchCreateMirrorSnapshots.Text = torrilio.Properties.Resources.Str_EnableCreateMirrorSnapshots;
            }
        }

        private void remove_Click(object sender, EventArgs e)
        {
            controller.RemoveSelectedSystem();
        }

        private void validate_Click(object sender, EventArgs e)
        {
            var isShowOlvmDialog = false;
            // The controller reports through the ref flag whether the note dialog is needed. The
            // dialog is shown only afterwards, outside the controller call.
            controller.RevalidateSelection(ref isShowOlvmDialog);
            if (isShowOlvmDialog)
            {
                XDialogs.ShowOlvmNoteDialog(this);
            }
        }

        private void switchCreateMirrorSnapshots_click(object sender, EventArgs e)
        {
            controller.switchCreateMirrorSnapshots();
        }

        /// <summary>
        /// Initializes table object of main window
        /// </summary>
        private void InitTable()
        {
            // Initialize table
            table = new XSystemsTable("Systems");
            ((System.ComponentModel.ISupportInitialize)(table)).BeginInit();
            // Layout is suspended while the table is positioned and added. ResumeLayout(false)
            // followed by PerformLayout then applies a single layout pass.
            SuspendLayout();
            table.Location = new System.Drawing.Point(31, 82);
            table.AutoSize = false;
            table.TabIndex = 2;
            Controls.Add(table);            
            ((System.ComponentModel.ISupportInitialize)(table)).EndInit();
            // Table controller
            controller = new SystemTableController(table);
            controller.FillTable();
            // The selection is cleared after filling, so no row starts out selected.
            table.ClearSelection();
            // These are the drop-downs built earlier in InitContextMenu, which is why the
            // constructor calls that method first.
            table.TableContextMenuStrip = addSystemContext;
            table.RowContextMenuStrip = systemContext;
            ResumeLayout(false);
            PerformLayout();
        }

        /// <summary>
        /// AddsU a new system in XIVO Repository
        /// </summary>
        /// <param name="sender">Sender object</param>
        /// <param name="e">Event arguments</param>
        private void addSystem_Click(object sender, EventArgs e)
        {
            // Test errors in table
            if (Disabled)
            {
                // While the form reports Disabled, the command does nothing and no dialog is
                // shown.
                return;
            }

            bool systemIsCreated = false;
            AddSystemDialogResult buttonResult = new AddSystemDialogResult();
            // Empty strings and false make the first dialog open blank. Later rounds pass back the
            // previous entries.
            buttonResult.userName = "";
            buttonResult.password = "";
            buttonResult.hostName = "";
            buttonResult.enableReplicatedSnapshots = false;
            buttonResult.isShowOlvmHint = false;

            while (true)
            {
                // Each round prefills the dialog with the last entered values, so after a failed
                // AddSystem the user can correct them rather than retype.
                buttonResult = XDialogs.ShowCreateSystemDialog(this, buttonResult.userName, buttonResult.password, buttonResult.hostName, buttonResult.enableReplicatedSnapshots);
                // Cancelling, or an uninitialized result, ends the loop without adding anything.
                if (buttonResult.ButtonID != XGenericDialogForm.Ok || !buttonResult.IsInitialized)
                {
                    break;
                }
                
                // AddSystem receives the result by ref and may change it, for example to set
                // isShowOlvmHint. The loop repeats until it returns true.
                systemIsCreated = controller.AddSystem(ref buttonResult);
                if (systemIsCreated)
                {
                    break;
                }
            }

            // This checks the last result held: either the one AddSystem updated, or the dialog's
            // own result when the loop ended by cancelling.
            if(buttonResult.isShowOlvmHint)
            {
                XDialogs.ShowOlvmNoteDialog(this);
            }
        }

        /// <summary>
        /// Closes application
        /// </summary>
        /// <param name="sender">Sender object</param>
        /// <param name="e">Event arguments</param>
        private void closeToolStripButton_Click(object sender, EventArgs e)
        {
            // Application.Exit closes every open form of the application, not only this window.
            System.Windows.Forms.Application.Exit();
        }
        #endregion
    }
}

/*
 * Turns DataGridView into a read-only, single-selection table. It hides the built-in scroll bars
 * and uses an XTableScrollBar placed beside it in the parent, paints a tinted copy of the parent's
 * background behind its cells, and draws shadows and a border on the parent. Row additions and
 * removals set the bar's range and visibility, and the bar's pixel value maps to the first shown
 * row by dividing by RowTemplate.Height. Once a parent is attached, its resize and activation
 * events drive the table's size. A transparent FlickBlocker label covers the cells while
 * scrolling, header drags resize columns, and Ctrl-clicks toggle a row's selection.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using TORRILIO.Common;
using TORRILIO.TORRILIOComponents.scrollBars;

namespace TORRILIO.TORRILIOComponents.Tables
{
    public class XBaseTable : DataGridView
    {
        //Default Params
        private double transparency = 0.6;
        /// <summary>
        /// Parent background cut to the table's offset and tinted, built by UpdateBackGroundImage
        /// and drawn by PaintBackground. The previous bitmap is disposed whenever a new one
        /// replaces it.
        /// </summary>
        private Bitmap backGroundImage;
        /// <summary>
        /// Point where PaintBackground draws backGroundImage, copied from WidgetSettings in Init.
        /// </summary>
        private Point backGroundImageLocation;
        /// <summary>
        /// Start at -1 so the first OnSizeChanged treats both height and width as changed.
        /// </summary>
        private int prevHeight = -1, prevWidth = -1;
        /// <summary>
        /// Lives in the parent's Controls, not the grid's, and sits just right of the grid at
        /// Location.X + Width. Its Value and Maximum are in pixels, not rows.
        /// </summary>
        private XTableScrollBar vScroll;

        //Conrols
        private Bitmap botomShadow;
        /// <summary>
        /// Transparent child label shown over the cells while rows scroll and hidden again
        /// afterwards.
        /// </summary>
        private FlickBlocker flickBlocker;
        /// <summary>
        /// Shadow pieces built once by InitShadow and stretched into place by Parent_Paint.
        /// </summary>
        private Bitmap midleShadow;
        private Bitmap rightShadow;

        //Other Params
        private Size prevParentSize, prevSize;
        /// <summary>
        /// Last seen visibility of vScroll, so vScroll_VisibleChanged resizes the grid only on a
        /// real show or hide.
        /// </summary>
        private bool prevVisible;
        /// <summary>
        /// Lets Parent_Activated size the table on the first Activated or Shown event only.
        /// </summary>
        private bool firstLoad = true;
        /// <summary>
        /// Set when a row is removed. The next selection change that finds a selected row clears
        /// the selection and resets this flag.
        /// </summary>
        private bool isRowRemoved = false;
        /// <summary>
        /// Column being dragged in the header. It equals Columns.Count when the press landed right
        /// of the last column.
        /// </summary>
        private int resizedColumn = 0;
        /// <summary>
        /// True from a header press until mouse up or leave. resizingLastPos holds the previous
        /// mouse point so each move applies only its own delta, and lastCursor is restored when the
        /// drag ends.
        /// </summary>
        private bool isResizing;
        private Point resizingLastPos;
        private Cursor lastCursor;

        public XBaseTable() : this("") { }

        /// <summary>
        /// Runs Init, which sets up the scroll bar, shadows, flick blocker and handlers; the
        /// parameterless constructor comes here with an empty name.
        /// </summary>
        public XBaseTable(string name)
        {
            Init(name);
        }

        /// <summary>
        /// Hides, rather than overrides, the base property, so the guard applies only to calls
        /// through an XBaseTable reference. The setter drops -1 and any index not below RowCount:
        /// with 10 rows, setting 10 leaves the first shown row unchanged.
        /// </summary>
        public int FirstDisplayedScrollingRowIndex
        {
            get { return base.FirstDisplayedScrollingRowIndex; }

            set
            {
                if (value != -1 &&
                    value < RowCount)
                {
                    base.FirstDisplayedScrollingRowIndex = value;
                }
            }
        }

        #region Override

        /// <summary>
        /// Styles the grid and builds its parts. Later steps read values set by earlier ones, as
        /// noted below.
        /// </summary>
        private void Init(string name)
        {
            // create the tables graphic shadows
            InitShadow();

            // User resizing is turned off in the grid itself because OnMouseDown and OnMouseMove
            // provide their own column drag.
            SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            MultiSelect = false;
            ReadOnly = true;
            AllowUserToResizeColumns = false;
            ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            RowHeadersWidthSizeMode = DataGridViewRowHeadersWidthSizeMode.DisableResizing;
            AllowUserToResizeRows = false;
            ClearSelection();

            RowTemplate.DefaultCellStyle.SelectionBackColor = WidgetSettings.DefaultCellBackColor;
            RowTemplate.DefaultCellStyle.SelectionForeColor = Color.Black;

            // A transparent row back color lets the image from PaintBackground show behind the
            // cells.
            DataGridViewCellStyle rowsStayles = new DataGridViewCellStyle();
            rowsStayles.BackColor = Color.Transparent;
            rowsStayles.WrapMode = DataGridViewTriState.True;

            // Rows may grow past RowTemplate.Height when wrapped text needs it. The scroll and
            // height arithmetic in this class counts RowTemplate.Height per row, and only
            // GetRowsHeight sums actual heights.
            AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.DisplayedCellsExceptHeaders;
            RowsDefaultCellStyle = rowsStayles;
            DefaultCellStyle.Font = WidgetSettings.XTCellsFont;
            DefaultCellStyle.SelectionBackColor = WidgetSettings.DefaultCellSelectionBackColor;

            //Column header style
            ColumnHeadersDefaultCellStyle.Font = WidgetSettings.TableHeadersFont;
            ColumnHeadersHeight = WidgetSettings.ColumnHeadersHeight;
            GridColor = Color.FromArgb(177, 180, 156);
            // Header BackColor and ForeColor take effect only when visual styles for headers are
            // disabled.
            EnableHeadersVisualStyles = false;
            ColumnHeadersDefaultCellStyle.BackColor = WidgetSettings.ColumnHeaderBackColor;
            ColumnHeadersDefaultCellStyle.ForeColor = Color.WhiteSmoke;
            ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.Single;
            ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            ColumnHeadersDefaultCellStyle.WrapMode = DataGridViewTriState.False;

            //Cell style
            CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
            ColumnHeadersDefaultCellStyle.Padding = new Padding(0);
            ReadOnly = true;
            StandardTab = true;
            RowHeadersVisible = false;

            // set default dimentions
            Name = name;
            AllowUserToAddRows = false;
            backGroundImageLocation = new Point(WidgetSettings.XTBackGroundImageLocation.X,
                                                WidgetSettings.XTBackGroundImageLocation.Y);

            DoubleBuffered = true;

            // vScroll is still null here, so the hiding Size getter returns the plain grid size.
            prevSize = Size;
            // Created after ColumnHeadersHeight is set, since FlickBlocker reads that height once
            // for its top edge.
            flickBlocker = new FlickBlocker(this);
            flickBlocker.Visible = false;
            Controls.Add(flickBlocker);

            BorderStyle = BorderStyle.None;

            // The bar is created here but is added to a container only when a parent is attached
            // in XBaseTable_ParentChanged.
            InitVScroll();

            // KeyDown marks Tab handled. StandardTab, set above, already makes Tab move focus to
            // the next control rather than between cells.
            KeyDown += new KeyEventHandler(XBaseTable_KeyDown);
            VisibleChanged += new EventHandler(XBaseTable_VisibleChanged);
            ParentChanged += new EventHandler(XBaseTable_ParentChanged);
            EnabledChanged += new EventHandler(XBaseTable_EnabledChanged);
            // Remembered so a finished column drag can put the cursor back.
            lastCursor = Cursor;
        }

        /// <summary>
        /// Clamped to 0..1: -0.5 becomes 0 and 1.3 becomes 1. UpdateBackGroundImage turns it into
        /// an overlay alpha of (1 - Transparency) * 255, so the default 0.6 gives 102. A new value
        /// shows only when that method next runs, on a parent or background-image change.
        /// </summary>
        public double Transparency
        {
            get
            {
                return transparency;
            }

            set
            {
                transparency = value < 0 ? 0 : value;
                transparency = transparency > 1 ? 1 : transparency;
            }
        }

        /// <summary>
        /// Hides Control.Size to report the table plus its scroll bar. With a visible 14-px bar,
        /// setting width 500 gives the grid 486 and the getter returns 500 again; with the bar
        /// hidden, both are 500. The setter reads vScroll, so Init must have run first.
        /// </summary>
        public new Size Size
        {
            get
            {
                if (vScroll == null)
                {
                    return new Size(Width, Height);
                }

                if (!vScroll.Visible)
                {
                    return new Size(Width, Height);
                }

                return new Size(Width + vScroll.Width, Height);
            }

            set
            {
                if (vScroll.Visible)
                {
                    Width = value.Width - vScroll.Width;
                    Height = value.Height;
                }
                else
                {
                    this.Width = value.Width;
                    this.Height = value.Height;
                }
            }
        }

        /// <summary>
        /// Handles only Add and Remove; other collection actions leave the bar untouched. The bar's
        /// Maximum is set to the summed real row heights.
        /// </summary>
        protected virtual void OnRowsChanged(CollectionChangeEventArgs e)
        {
            if (e.Action == CollectionChangeAction.Add || e.Action == CollectionChangeAction.Remove)
            {
                //Update scrollbar maximum value
                vScroll.Maximum = GetRowsHeight();

                //Checj if size it is enough to show all the rows.
                if (Height < (Rows.Count * RowTemplate.Height))
                {
                    // Trims the room below the header to whole rows by integer division. Height
                    // 200 with 22-px rows and a 30-px header gives 7 * 22 + 30 = 184.
                    Height = (((Height - ColumnHeadersHeight) / RowTemplate.Height) * RowTemplate.Height) + ColumnHeadersHeight;
                }

                if (e.Action == CollectionChangeAction.Remove) // flag to true if a row was removed from the collection
                {
                    isRowRemoved = true;
                }

                // Height may have changed above, which also runs OnSizeChanged. This recheck uses
                // the final height.
                CheckForScrollBar();
            }
        }

        /// <summary>
        /// Shows the bar when the rows at template height need more room than lies below the
        /// header. For example, 10 rows of 22 px need 220, more than 200 - 30 = 170, so the bar
        /// shows. Changing its visibility runs vScroll_VisibleChanged, which resizes the grid.
        /// </summary>
        protected virtual void CheckForScrollBar()
        {
            if (RowCount * RowTemplate.Height > Height - ColumnHeadersHeight)
            {
                SetScrollBarVisibility(true);
            }
            else
            {
                SetScrollBarVisibility(false);
            }

            Invalidate();
        }

        /// <summary>
        /// When the bar is shown, raises it above its siblings in the parent, matches it to the
        /// grid's height and sets its range to RowCount times the template height.
        /// </summary>
        protected virtual void UpDateScrollBars()
        {
            if (vScroll.Visible)
            {
                vScroll.BringToFront();
                vScroll.Height = Height;
                vScroll.Maximum = RowCount * RowTemplate.Height;
            }
        }

        /// <summary>
        /// e.NewValue is used as a row index and converted to pixels for the bar: row 3 with 22-px
        /// rows gives 66. A value of -1 is dropped without calling the base handler.
        /// </summary>
        protected override void OnScroll(ScrollEventArgs e)
        {
            if (e.NewValue != -1)
            {
                flickBlocker.Visible = true;
                vScroll.Value = e.NewValue * RowTemplate.Height;
                FirstDisplayedScrollingRowIndex = e.NewValue;
                base.OnScroll(e);
                flickBlocker.Visible = false;
            }
        }

        /// <summary>
        /// A height change resizes the bar, rechecks whether it is needed and re-aligns the first
        /// shown row with the bar's value. A width change moves the bar to the new right edge. Both
        /// use the grid's Location because the bar lives in the parent.
        /// </summary>
        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            if (prevHeight != this.Height)
            {
                vScroll.Size = new Size(vScroll.Width, this.Height);
                CheckForScrollBar();
                ChangeFirstDisplayedScrollingRow();
            }
            if (prevWidth != this.Width)
            {
                vScroll.Location = new Point(Location.X + Width, Location.Y);
            }

            prevWidth = this.Width;
            prevHeight = this.Height;
        }

        protected override void OnSelectionChanged(EventArgs e)
        {
            base.OnSelectionChanged(e);
            // Update repaints at once, before the current cell is moved.
            Update();
            // Mono's DataGridView selects the row again on every CurrentCell assignment, even of
            // the cell that is already current, so the cell is set only when it moves.
            if (SelectedRows.Count > 0 && CurrentCell != SelectedRows[0].Cells[0])
            {
                CurrentCell = SelectedRows[0].Cells[0];
            }

            // After a row removal, the first selection change that finds a selected row clears the
            // selection. The flag is reset first, so the SelectionChanged raised by ClearSelection
            // passes straight through.
            if (isRowRemoved && SelectedRows.Count > 0)
            {
                isRowRemoved = false;
                ClearSelection();
            }
        }

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);

            if (Visible)
            {
                CheckForScrollBar();
            }
        }

        /// <summary>
        /// Delete is marked handled before the base handler runs. The blocker is shown for any key
        /// pressed without Ctrl and hidden again in OnKeyUp.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Delete)
            {
                e.Handled = true;
            }
            if (!e.Control)
            {
                flickBlocker.Visible = true;
            }
            base.OnKeyDown(e);
            if (vScroll.Visible)
            {
                vScroll.Update();
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            if (isResizing)
            {
                isResizing = false;
                Cursor = lastCursor;
            }
            base.OnMouseUp(e);
        }

        /// <summary>
        /// There are three cases. Ctrl held below the header toggles the row under the pointer, a
        /// header press starts a column drag when XHeaderCell.CanResize is set, and everything else
        /// goes to the base grid. The first two never call the base handler, so the grid's own
        /// click handling does not run for them.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            if (ModifierKeys == Keys.Control &&
                e.Y >= WidgetSettings.ColumnHeadersHeight)
            {
                // Scans only displayed rows: with first row 5 and 8 rows shown, indexes 5 to 12.
                // If none contains the point, the loop ends at lastVisibleIndex and nothing is
                // toggled.
                int lastVisibleIndex = FirstDisplayedScrollingRowIndex + DisplayedRowCount(false);
                int mouseIndex;
                for (mouseIndex = FirstDisplayedScrollingRowIndex; mouseIndex < lastVisibleIndex; mouseIndex++) // find pressed row index
                {
                    if (GetRowDisplayRectangle(mouseIndex, false).Contains(e.Location))
                    {
                        break;
                    }
                }
                if (mouseIndex >= 0 && mouseIndex < lastVisibleIndex)
                {
                    Rows[mouseIndex].Selected = !Rows[mouseIndex].Selected;
                }
            }
            else if (e.Y < WidgetSettings.ColumnHeadersHeight && XHeaderCell.CanResize)//you pressed the column header
            {
                lastCursor = Cursor;
                Cursor = Cursors.SizeWE;
                // Column edges are summed from x = 5. Widths 100 and 80 put edges at 105 and 185,
                // so a press at 150 picks column 1.
                int x = 5;
                int cNum;
                for (cNum = 0; cNum < Columns.Count; cNum++) // find pressed column
                {
                    x += Columns[cNum].Width;
                    if (e.X < x)
                    {
                        break;
                    }
                }
                resizedColumn = cNum;
                isResizing = true;
                resizingLastPos = e.Location;
            }
            else // mouse clicked on cells area
            {
                base.OnMouseDown(e);
            }
        }

        protected override void OnKeyUp(KeyEventArgs e)
        {
            flickBlocker.Visible = false;
            base.OnKeyUp(e);
        }

        /// <summary>
        /// Sets a fixed BackgroundColor. With a parent, it then copies the parent's background
        /// image, or makes a screen-sized fill of the parent's BackColor when there is no image.
        /// Drawing the copy at minus the table's Location puts the part behind the table at 0,0,
        /// and a BackgroundColor overlay with alpha (1 - transparency) * 255 then tints it. Without
        /// a parent, only the color changes.
        /// </summary>
        protected virtual void UpdateBackGroundImage()
        {
            BackgroundColor = Color.FromArgb(194, 194, 174);

            if (Parent != null)
            {
                Bitmap scaledImage, parentImage;
                if (Parent.BackgroundImage != null)
                {
                    scaledImage = new Bitmap(Parent.BackgroundImage,
                                             Parent.BackgroundImage.Width,
                                             Parent.BackgroundImage.Height);
                    parentImage = new Bitmap(Parent.BackgroundImage.Width,
                                             Parent.BackgroundImage.Height);
                }
                else
                {
                    var screenBounds = Screen.PrimaryScreen.Bounds;
                    parentImage = new Bitmap(screenBounds.Width, screenBounds.Height);
                    scaledImage = new Bitmap(screenBounds.Width, screenBounds.Height);
                    using (Graphics gfx = Graphics.FromImage(scaledImage))
                    using (SolidBrush brushColor = new SolidBrush(Parent.BackColor))
                    {
                        gfx.FillRectangle(brushColor, screenBounds);
                    }
                }

                Graphics g = Graphics.FromImage(parentImage);

                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;

                g.DrawImageUnscaled(scaledImage, new Point(-Location.X, -Location.Y));
                using (SolidBrush overlay = new SolidBrush(Color.FromArgb((int)((1 - transparency) * 255), BackgroundColor)))
                {
                    g.FillRectangle(overlay, new Rectangle(0, 0, parentImage.Width, parentImage.Height));
                }
                // The graphics object and source copy are disposed here. The old backGroundImage
                // is disposed only after its replacement is ready.
                g.Dispose();
                scaledImage.Dispose();
                if (backGroundImage != null)
                {
                    backGroundImage.Dispose();
                }
                backGroundImage = parentImage;
            }
        }

        /// <summary>
        /// A row index of -1 is ignored without calling the base handler. A regular row is entered
        /// normally. A row that GetRowType calls empty or new is deselected, and when its index
        /// minus one is above 0, the row above is selected instead: entering such a row 5 selects
        /// row 4.
        /// </summary>
        protected override void OnRowEnter(DataGridViewCellEventArgs e)
        {
            if (e.RowIndex != -1)
            {
                if (GetRowType(e.RowIndex) == RowType.RowRegular) // regular row
                {
                    base.OnRowEnter(e);
                }
                else // empty or new row
                {
                    Rows[e.RowIndex].Selected = false;
                    if (e.RowIndex < Rows.Count && e.RowIndex - 1 > 0)
                    {
                        Rows[e.RowIndex - 1].Selected = true;
                    }
                    base.OnRowEnter(e);
                    Invalidate();
                }
            }
        }

        protected virtual void OnParentSizeChanged(EventArgs e)
        {
            // Width follows the parent minus XTAligment.Width, and height comes from
            // CalculateHeight.
            Size parentSize = Parent.Size;

            if (!parentSize.Equals(prevParentSize))
            {
                // Size here is the hiding property, so the width includes the bar. A target width
                // of 600 becomes a 586-px grid beside a visible 14-px bar.
                Size = new Size(Parent.Width - WidgetSettings.XTAligment.Width, CalculateHeight());

                if (Size.Equals(prevSize))
                {
                    return;
                }
                prevSize = Size;
            }
        }

        /// <summary>
        /// Replaces the base background painting. It draws backGroundImage unscaled at
        /// backGroundImageLocation, or fills gridBounds with BackgroundColor before any parent has
        /// supplied an image.
        /// </summary>
        protected override void PaintBackground(Graphics g, Rectangle clipBounds, Rectangle gridBounds)
        {
            if (backGroundImage != null)
            {
                g.DrawImageUnscaled(backGroundImage, backGroundImageLocation);
            }
            else
            {
                using (SolidBrush background = new SolidBrush(BackgroundColor))
                {
                    g.FillRectangle(background, gridBounds);
                }
            }
        }

        /// <summary>
        /// After the base handler, steps one more row per wheel event through OnScroll so the
        /// custom bar follows. A negative delta moves down while CanScroll allows it; a positive
        /// one moves up unless row 0 is already first.
        /// </summary>
        protected override void OnMouseWheel(MouseEventArgs e)
        {
            flickBlocker.Visible = true;
            base.OnMouseWheel(e);
            if (e.Delta < 0 && CanScroll(FirstDisplayedScrollingRowIndex + 1))
            {
                OnScroll(new ScrollEventArgs(ScrollEventType.SmallIncrement, FirstDisplayedScrollingRowIndex, FirstDisplayedScrollingRowIndex + 1));
            }
            else if (e.Delta > 0 && FirstDisplayedScrollingRowIndex - 1 > -1)
            {
                OnScroll(new ScrollEventArgs(ScrollEventType.SmallDecrement, FirstDisplayedScrollingRowIndex, FirstDisplayedScrollingRowIndex - 1));
            }

            flickBlocker.Visible = false;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            // Takes focus whenever the pointer moves over the grid, so key and wheel input go
            // here.
            if (!Focused)
            {
                Focus();
            }
            // A press right of the last column picks no column to widen.
            if (isResizing && resizedColumn < Columns.Count)
            {
                // Width changes by the distance moved since the last event, down to the column's
                // minimum. Moving from x 200 to 215 widens the column by 15.
                int x = resizingLastPos.X - e.X;
                Columns[resizedColumn].Width = Math.Max(Columns[resizedColumn].MinimumWidth, Columns[resizedColumn].Width - x);
                resizingLastPos = e.Location;
            }
            base.OnMouseMove(e);
        }

        /// <summary>
        /// Leaving the grid ends any column drag, even with the button still held.
        /// </summary>
        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            isResizing = false;
            Cursor = lastCursor;
        }

        private void XBaseTable_VisibleChanged(object sender, EventArgs e)
        {
            // Keeps the blocker hidden when the grid is shown, then rechecks the bar on each
            // visibility change.
            if (Visible && flickBlocker != null)
            {
                flickBlocker.Visible = false;
            }
            CheckForScrollBar();
        }

        private void vScroll_ValueChanged(object sender, EventArgs e)
        {
            ChangeFirstDisplayedScrollingRow();
        }

        /// <summary>
        /// Converts the bar's pixel value to a row by integer division, e.g. 70 / 22 = 3. The grid
        /// moves only when that differs from the current first row. Negative results become 0, and
        /// the guarded setter drops rows past the end.
        /// </summary>
        private void ChangeFirstDisplayedScrollingRow()
        {
            int curFirstRowIndex = FirstDisplayedScrollingRowIndex;
            int newFirstRowIndex = vScroll.Value / RowTemplate.Height;

            if (curFirstRowIndex != newFirstRowIndex)
            {
                flickBlocker.Visible = true;
                FirstDisplayedScrollingRowIndex = newFirstRowIndex < 0 ? 0 : newFirstRowIndex;
                flickBlocker.Visible = false;
            }
        }

        /// <summary>
        /// Built-in bars are turned off so only vScroll scrolls, and its SmallChange is one
        /// template row in pixels. It starts hidden until CheckForScrollBar decides, and row
        /// changes reach OnRowsChanged through Rows_CollectionChanged.
        /// </summary>
        private void InitVScroll()
        {
            ScrollBars = ScrollBars.None;

            // create a costume scroll bar 
            vScroll = new XTableScrollBar(this);
            vScroll.Width = 14;
            vScroll.SmallChange = RowTemplate.Height;
            vScroll.Visible = false;
            vScroll.VisibleChanged += new EventHandler(vScroll_VisibleChanged);
            vScroll.ValueChanged += new EventHandler(vScroll_ValueChanged);

            Rows.CollectionChanged += new CollectionChangeEventHandler(Rows_CollectionChanged);
        }

        /// <summary>
        /// Classification used by OnRowEnter to tell data rows from blank ones.
        /// </summary>
        private enum RowType
        {
            RowEmpty,
            RowNew,
            RowRegular
        }

        private void Rows_CollectionChanged(object sender, CollectionChangeEventArgs e)
        {
            OnRowsChanged(e);
        }

        private void SetScrollBarVisibility(bool visible)
        {
            vScroll.Visible = visible;
        }

        /// <summary>
        /// Any cell with a non-null value other than "" makes the row regular; null cells are
        /// skipped. Otherwise the row is empty when every column holds "", and new when some cells
        /// are null. With three columns: "", "", "" is empty; null, "", "" is new; null, "x", null
        /// is regular.
        /// </summary>
        private RowType GetRowType(int rowIndex)
        {
            int counter = 0;
            for (int i = 0; i < Rows[rowIndex].Cells.Count; i++)
            {
                if (Rows[rowIndex].Cells[i].Value != null)
                {
                    if (Rows[rowIndex].Cells[i].Value.Equals(""))
                    {
                        counter++;
                    }
                    else
                    {
                        return RowType.RowRegular;
                    }
                }
            }

            if (counter == Columns.Count)
            {
                return RowType.RowEmpty;
            }
            else
            {
                return RowType.RowNew;
            }
        }

        /// <summary>
        /// Sums the actual pixel heights of the rows; no state filter is given, so every row
        /// counts.
        /// </summary>
        private int GetRowsHeight()
        {
            return Rows.GetRowsHeight(DataGridViewElementStates.None);
        }

        /// <summary>
        /// The bar is a sibling in the parent, so it is forced hidden while the grid is hidden.
        /// When the bar appears, reassigning the current size through the hiding setter narrows the
        /// grid by the bar's width, 500 to 486. When it hides, adding the width back restores 500,
        /// so the outer width stays the same.
        /// </summary>
        private void vScroll_VisibleChanged(object sender, EventArgs e)
        {
            if (!Visible && vScroll.Visible)
            {
                vScroll.Visible = false;
                return;
            }
            else if (vScroll.Visible && !prevVisible)
            {
                Size = new Size(Width, Height);
            }
            else if (!vScroll.Visible && prevVisible)
            {
                Size = new Size(Width + vScroll.Width, Height);
            }

            prevVisible = vScroll.Visible;
        }

        private void XBaseTable_ClientSizeChanged(object sender, EventArgs e)
        {
            OnParentSizeChanged(e);
        }

        /// <summary>
        /// Rejects only negative indexes. Otherwise it asks whether the rows from the current first
        /// one down, at template height, plus the header still exceed Height. With Height 184,
        /// header 30 and 10 rows of 22: from row 2, 176 + 30 = 206 &gt; 184, so scrolling
        /// continues; from row 3, 154 + 30 = 184 is not greater, so it stops.
        /// </summary>
        private bool CanScroll(int nextIndex)
        {
            if (nextIndex < 0)
            {
                return false;
            }
            int hiddenRowsSize = (RowCount - (FirstDisplayedScrollingRowIndex)) * RowTemplate.Height;
            return Height < (hiddenRowsSize + ColumnHeadersHeight);
        }

        private void Parent_SizeChanged(object sender, EventArgs e)
        {
            OnParentSizeChanged(e);
        }

        /// <summary>
        /// Subtracts 160 and the header from the parent height, then trims to whole rows when not
        /// all rows fit. Parent 600 and header 30 give 410; 25 rows of 22 need 550, so 410 / 22 =
        /// 18 rows and 396 + 30 = 426. With 10 rows, 220 fits and the result is 440.
        /// </summary>
        private int CalculateHeight()
        {
            int h = Parent.Height - 160 - ColumnHeadersHeight;

            if (h < Rows.Count * RowTemplate.Height)
            {
                h = (h / RowTemplate.Height) * RowTemplate.Height + ColumnHeadersHeight;
            }
            else
            {
                h += ColumnHeadersHeight;
            }
            return h;
        }

        /// <summary>
        /// Both Activated and Shown lead here, and firstLoad limits sizing to the first of them. It
        /// uses the same width and height rules as OnParentSizeChanged.
        /// </summary>
        private void Parent_Activated(Object sender, EventArgs e)
        {
            if (firstLoad)
            {
                firstLoad = false;

                Size = new Size(Parent.Width - WidgetSettings.XTAligment.Width, CalculateHeight());

                if (Size.Equals(prevSize))
                {
                    return;
                }
                prevSize = Size;
            }
        }

        /// <summary>
        /// Draws on the parent around the grid, in parent coordinates, stretching each shadow
        /// bitmap into its rectangle. ws covers the visible bar plus 1. With the grid at 10,20, 486
        /// by 184, and a 14-px bar: ws is 15, the bottom strip is 501 by 6 at 10,205, the right
        /// strip is 6 by 185 at 511,20, and the border spans 501 by 185 from 10,20.
        /// </summary>
        private void Parent_Paint(object sender, PaintEventArgs e)
        {
            Graphics g = e.Graphics;

            int ws = ((vScroll != null && vScroll.Visible) ? vScroll.Width : 0) + 1;
            g.DrawImage(botomShadow, new Rectangle(Location.X, Location.Y + Height + 1, Width + ws, 6));
            g.DrawImage(rightShadow, new Rectangle(Location.X + Width + ws, Location.Y, 6, Height + 1));
            g.DrawImage(midleShadow, new Rectangle(Location.X + Width + ws, Location.Y + Height + 1, 6, 6));

            g.SmoothingMode = SmoothingMode.None;
            g.DrawRectangle(Pens.Black, Location.X, Location.Y,
                            ((vScroll != null && vScroll.Visible) ? Width + vScroll.Width : Width) + 1,
                            Height + 1);

            // Fills the single pixel just above and left of the grid, which is 9,19 in that
            // example.
            g.FillRectangle(Brushes.Black, new Rectangle(Location - new Size(1, 1), new Size(1, 1)));
        }

        /// <summary>
        /// On each attach, the bar is sized, placed beside the grid and added to the parent's
        /// controls. Resize and activation events are hooked and the background image is rebuilt.
        /// </summary>
        private void XBaseTable_ParentChanged(object sender, EventArgs e)
        {
            if (Parent != null)
            {
                Parent.Paint += new PaintEventHandler(Parent_Paint);

                vScroll.Size = new Size(vScroll.Width, Height);
                vScroll.Location = new Point(Location.X + Width, Location.Y);

                Parent.Controls.Add(vScroll);

                // Forms report through Activated (or Shown, where Activated is never raised) and
                // ClientSizeChanged, other containers through SizeChanged.
                if (Parent is Form)
                {
                    ((Form)Parent).Activated += new EventHandler(Parent_Activated);
                    ((Form)Parent).Shown += new EventHandler(Parent_Activated);
                    ((Form)Parent).ClientSizeChanged += new EventHandler(XBaseTable_ClientSizeChanged);
                }
                else
                {
                    Parent.SizeChanged += new EventHandler(Parent_SizeChanged);
                }

                Parent.BackgroundImageChanged += new EventHandler(Parent_BackgroundImageChanged);
                UpdateBackGroundImage();
            }
        }

        private void Parent_BackgroundImageChanged(object sender, EventArgs e)
        {
            UpdateBackGroundImage();
        }

        /// <summary>
        /// Enabling or disabling the grid clears any selection.
        /// </summary>
        private void XBaseTable_EnabledChanged(object sender, EventArgs e)
        {
            ClearSelection();
        }

        private void XBaseTable_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Tab)
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Builds the three shadow bitmaps from resources; the right and bottom strips are as long
        /// as the primary screen is tall or wide. The right strip is rShadow, built from the 6×1
        /// tile by ImageUtils.CreateImageRepeatedly and shifted 6 px down under the 6×6 top-right
        /// corner. The bottom strip is bShadow, built from the 1×6 tile and shifted 6 px right of
        /// the bottom-left corner.
        /// </summary>
        private void InitShadow()
        {
            midleShadow = new Bitmap(torrilio.Properties.Resources.TableShadow_BR, 6, 6);

            var bounds = Screen.PrimaryScreen.Bounds;
            rightShadow = new Bitmap(6, bounds.Height);
            var rShadow = new Bitmap(6, bounds.Height);
            using (Bitmap tile = new Bitmap(torrilio.Properties.Resources.TableShadow_R, 6, 1))
            {
                ImageUtils.CreateImageRepeatedly(tile, rShadow, false);
            }
            Graphics gfx = Graphics.FromImage(rightShadow);

            gfx.SmoothingMode = SmoothingMode.AntiAlias;
            gfx.PixelOffsetMode = PixelOffsetMode.HighQuality;
            gfx.DrawImage(rShadow, new Point(0, 6));
            using (Bitmap corner = new Bitmap(torrilio.Properties.Resources.TableShadow_TR, 6, 6))
            {
                gfx.DrawImage(corner, new Point(0, 0));
            }
            gfx.Dispose();
            rShadow.Dispose();

            botomShadow = new Bitmap(bounds.Width, 6);
            var bShadow = new Bitmap(bounds.Width, 6);
            using (Bitmap tile = new Bitmap(torrilio.Properties.Resources.TableShadow_B, 1, 6))
            {
                ImageUtils.CreateImageRepeatedly(tile, bShadow, true);
            }
            gfx = Graphics.FromImage(botomShadow);

            gfx.SmoothingMode = SmoothingMode.AntiAlias;
            gfx.PixelOffsetMode = PixelOffsetMode.HighQuality;
            gfx.DrawImage(bShadow, new Point(6, 0));
            using (Bitmap corner = new Bitmap(torrilio.Properties.Resources.TableShadow_BL, 6, 6))
            {
                gfx.DrawImage(corner, new Point(0, 0));
            }
            gfx.Dispose();
            bShadow.Dispose();
        }

        /// <summary>
        /// Transparent, double-buffered label laid over the grid below the header, so the cells are
        /// covered while it shows. It takes the grid's size on each SizeChanged.
        /// </summary>
        private class FlickBlocker : Label
        {
            private DataGridView table;

            public FlickBlocker(DataGridView table)
            {
                DoubleBuffered = true;
                this.table = table;
                table.SizeChanged += new EventHandler(table_SizeChanged);
                Location = new Point(0, table.ColumnHeadersHeight);
                BackColor = Color.Transparent;
            }

            private void table_SizeChanged(object sender, EventArgs e)
            {
                // table is typed DataGridView, so this reads the base Size, without the scroll
                // bar.
                Size = table.Size;
            }
        }
    }
    #endregion
}

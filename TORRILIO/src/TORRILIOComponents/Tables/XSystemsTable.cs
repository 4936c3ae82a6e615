/*
 * Adds context menus and row data to XBaseTable. A right press below the rows switches to
 * TableContextMenuStrip, and a press on a cell selects that row alone and switches to
 * RowContextMenuStrip. SelectedRowData maps header texts to the selected row's values.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using TORRILIO.Common;

namespace TORRILIO.TORRILIOComponents.Tables
{
    public class XSystemsTable : XBaseTable
    {
        /// <summary>
        /// Row of the last cell press, or -1 after a header press or a right press below the rows.
        /// </summary>
        private int selectedRowindex = -1;

        public XSystemsTable() { }

        public XSystemsTable(string name)
            : base(name)
        {
        }

        public ContextMenuStrip TableContextMenuStrip { get; set; }
        public ContextMenuStrip RowContextMenuStrip { get; set; }

        public virtual Dictionary<string, Object> SelectedRowData
        {
            get
            {
                // Null when no row is selected. The data is the selected row's, which rows added,
                // removed or sorted since the press may have moved. Header texts become keys, so
                // they must be distinct and non-null or Add throws.
                bool rowSelected = selectedRowindex != -1 && SelectedRows.Count > 0;
                Dictionary<string, Object> data = rowSelected ? new Dictionary<string, object>() : null;

                if (rowSelected)
                {
                    DataGridViewCellCollection cells = SelectedRows[0].Cells;

                    foreach (DataGridViewCell cell in cells)
                    {
                        int index = cell.ColumnIndex;
                        string name = Columns[index].HeaderCell.Value as string;

                        data.Add(name, cell.Value);
                    }
                }
                return data;
            }
        }

        /// <summary>
        /// The empty area is found by template height: 5 rows of 22 px under a 30-px header start
        /// it at Y 140.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Right &&
                e.Y >= Rows.Count * RowTemplate.Height + WidgetSettings.ColumnHeadersHeight)
            {
                selectedRowindex = -1;
                ContextMenuStrip = TableContextMenuStrip;
            }
            base.OnMouseDown(e);
        }

        /// <summary>
        /// Header presses have RowIndex -1 and remove the context menu.
        /// </summary>
        protected override void OnCellMouseDown(DataGridViewCellMouseEventArgs e)
        {
            selectedRowindex = e.RowIndex;
            if (selectedRowindex != -1)
            {
                ContextMenuStrip = RowContextMenuStrip;
                ClearSelection();
                SetSelectedRowCore(e.RowIndex, true);
            }
            else
            {
                ContextMenuStrip = null;
            }
            base.OnCellMouseDown(e);
        }
    }
}

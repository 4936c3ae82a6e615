/*
 * Text cell that drops the focus rectangle and draws its own row lines. The first shown row gets
 * no top border: only a selection-coloured bottom line when it is selected, and a grid-coloured
 * one when it is the only row. Later rows get a single top border, and the last row also gets a
 * bottom line.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;

namespace TORRILIO.TORRILIOComponents.Tables
{
    public class XCell : DataGridViewTextBoxCell
    {
        protected override void Paint(Graphics graphics, Rectangle clipBounds, Rectangle cellBounds, int rowIndex, DataGridViewElementStates elementState, object value, object formattedValue, string errorText, DataGridViewCellStyle cellStyle, DataGridViewAdvancedBorderStyle advancedBorderStyle, DataGridViewPaintParts paintParts)
        {
            graphics.SmoothingMode = SmoothingMode.None;
            graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
            graphics.TextRenderingHint = TextRenderingHint.AntiAlias;
            // Clears only the Focus flag, since the XOR runs only when that flag is set, so no
            // focus rectangle is painted.
            if ((paintParts & DataGridViewPaintParts.Focus) != 0)
            {
                paintParts ^= DataGridViewPaintParts.Focus;
            }
            base.Paint(graphics, clipBounds, cellBounds, rowIndex, elementState,
                       value, formattedValue, errorText, cellStyle,
                       advancedBorderStyle, paintParts);
        }

        protected override void PaintBorder(Graphics graphics, Rectangle clipBounds, Rectangle bounds, DataGridViewCellStyle cellStyle, DataGridViewAdvancedBorderStyle advancedBorderStyle)
        {
            // When the clip does not start at the top edge, the line moves down 1 px. When it does
            // not start at the left edge, the line grows 1 px wider.
            bounds.Y = graphics.ClipBounds.Y == 0 ? bounds.Y : bounds.Y + 1;
            bounds.Width = graphics.ClipBounds.X == 0 ? bounds.Width : bounds.Width + 1;

            // The first shown row skips the base border, leaving no line under the header.
            if (RowIndex == DataGridView.FirstDisplayedScrollingRowIndex)
            {
                if (DataGridView.Rows[RowIndex].Selected)
                {
                    using (Pen pen = new Pen(cellStyle.SelectionBackColor))
                    {
                        graphics.DrawLine(pen,
                            new Point(bounds.Left, bounds.Bottom - 1),
                            new Point(bounds.Right, bounds.Bottom - 1));
                    }
                }
                if (DataGridView.RowCount == 1)
                {
                    using (Pen pen = new Pen(DataGridView.GridColor))
                    {
                        graphics.DrawLine(pen,
                                          new Point(bounds.Left, bounds.Bottom),
                                          new Point(bounds.Right, bounds.Bottom));
                    }
                }
                return;
            }
            else
            {
                // Other rows draw a top line only, so each line between two rows comes from the
                // row below it.
                advancedBorderStyle.Top = DataGridViewAdvancedCellBorderStyle.Single;
                advancedBorderStyle.Bottom = DataGridViewAdvancedCellBorderStyle.None;
                base.PaintBorder(graphics, clipBounds, bounds, cellStyle, advancedBorderStyle);
                if (RowIndex == DataGridView.RowCount - 1)
                {
                    // Skipped when the bottom lies within 1 px of the clip's bottom.
                    if (System.Math.Abs(bounds.Bottom - graphics.ClipBounds.Bottom) > 1)
                    {
                        using (Pen pen = new Pen(DataGridView.GridColor))
                        {
                            graphics.DrawLine(pen, new Point(bounds.Left, bounds.Bottom), new Point(bounds.Right, bounds.Bottom));
                        }
                    }
                }
            }
        }
    }
}

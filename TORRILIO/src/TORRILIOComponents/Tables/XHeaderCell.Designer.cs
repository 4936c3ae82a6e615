using System;
using System.Text;
using System.Drawing;
using TORRILIO.Common;
using System.Windows.Forms;
using System.ComponentModel;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using torrilio.Properties;


namespace TORRILIO.TORRILIOComponents.Tables
{
    public class XHeaderCell : DataGridViewColumnHeaderCell
    {

        const int Left = 0;
        const int Middle = 1;
        const int Right = 2;
        bool clicked;
        public static bool CanResize { get; private set; }

        static Bitmap cellHeaderImage;

        protected override void Paint(Graphics graphics, Rectangle clipBounds, Rectangle bounds, int rowIndex, DataGridViewElementStates dataGridViewElementState, object value, object formattedValue, string errorText,
            DataGridViewCellStyle cellStyle, DataGridViewAdvancedBorderStyle advancedBorderStyle, DataGridViewPaintParts paintParts)
        {

            Point topLeft = new Point(bounds.Location.X, bounds.Location.Y);
            Point topRight = new Point(bounds.Location.X + bounds.Width, bounds.Location.Y);
            Point bottomRight = new Point(bounds.Location.X + bounds.Width, bounds.Location.Y + bounds.Height);
            Point bottomLeft = new Point(bounds.Location.X, bounds.Location.Y + bounds.Height);

           graphics.SmoothingMode = SmoothingMode.AntiAlias;
           graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
           graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;


           Rectangle rec = new Rectangle(topLeft.X + images[Left].Width, topLeft.Y, topRight.X - topLeft.X, bottomLeft.Y - topLeft.Y);

            if (rec.Width > cellHeaderImage.Width)
            {
                cellHeaderImage.Dispose();
                cellHeaderImage = new Bitmap(rec.Width, WidgetSettings.ColumnHeadersHeight);
                ImageUtils.CreateImageRepeatedly(Images[Middle], cellHeaderImage, true);
            }

            graphics.DrawImage(cellHeaderImage, rec);
            graphics.DrawImage(images[Left], topLeft + new Size(ColumnIndex == 0 ? 0 : 1, 0));
            graphics.DrawImage(images[Right], topRight + new Size(-2, 0));


            if (this.ColumnIndex != this.DataGridView.ColumnCount - 1)
            {
                graphics.SmoothingMode = SmoothingMode.None;
                graphics.DrawLine(WidgetSettings.XPenBlackSeperator, topRight + new Size(1, 0), bottomRight + new Size(1, -1));
            }
              
            graphics.DrawLine(WidgetSettings.XPenBlack, bottomLeft, bottomRight);
            
            string str = ImageUtils.GetString( Value +string.Empty, bounds.Width - Resources.Asc2.Width - 20, 
                WidgetSettings.TableHeadersFont.FontFamily.Name, WidgetSettings.TableHeadersFont.Size );
            SizeF sizef = ImageUtils.MeasureStringSizeF(graphics, str, WidgetSettings.TableHeadersFont);
            PointF point = new PointF(bounds.Location.X + 1 + ( bounds.Size.Width - sizef.Width ) / 2 , bounds.Location.Y + 1 +  (bounds.Size.Height - sizef.Height ) / 2);




            using (SolidBrush shadow = new SolidBrush(Color.FromArgb(105, 0,0,0)))
            {
                graphics.DrawString(str, WidgetSettings.TableHeadersFont, shadow, point.X + 1, point.Y + 1 , StringFormat.GenericDefault);
            }
            graphics.DrawString(str, WidgetSettings.TableHeadersFont, Brushes.White, point);


            if (toPaint)
            {
                PointF newPoint = new PointF(point.X + sizef.Width +2  , point.Y +1);
                if (clicked)
                    graphics.DrawImage(Resources.Asc2, newPoint);
                else
                    graphics.DrawImage(Resources.Des2, newPoint);
            }

        }

        bool toPaint;
        Bitmap[] images = { Resources.Normal_L, Resources.Normal_M, Resources.Normal_R };
        public Bitmap[] Images
        {
            get { return images; }
            set
            {
                images = value;
                cellHeaderImage = new Bitmap(WidgetSettings.ColumnHeadersWidth, WidgetSettings.ColumnHeadersHeight);
                ImageUtils.CreateImageRepeatedly(value[Middle], cellHeaderImage, true);
            }
        }


        static XHeaderCell()
        {
            
        }

        public XHeaderCell()
            : base()
        {
            if (cellHeaderImage == null)
            {
                cellHeaderImage = new Bitmap(WidgetSettings.ColumnHeadersWidth, WidgetSettings.ColumnHeadersHeight);
                ImageUtils.CreateImageRepeatedly(images[Middle], cellHeaderImage, true);

            }

        }

        protected override void OnClick(DataGridViewCellEventArgs e)
        {

            if (clicked == false && SortArrow.isArrowInUseByMe(this))
            {
                //turn off sorting
                SortArrow.ReleaseArrow();
                DataGridView.Columns[ColumnIndex].SortMode = DataGridViewColumnSortMode.NotSortable;
                DataGridView.Sort(DataGridView.Columns["System Serial"], System.ComponentModel.ListSortDirection.Ascending);
            }
            else
            {
                DataGridView.Columns[ColumnIndex].SortMode = DataGridViewColumnSortMode.Automatic;
                clicked = !clicked;
                toPaint = true;
                if (SortArrow.ReserveArrow(this) == false)
                {
                    //hard fix...
                    SortArrow.ReleaseArrow();
                    SortArrow.ReserveArrow(this);
                }
            }
            base.OnClick(e);
        }


        protected override void OnMouseMove(DataGridViewCellMouseEventArgs e)
        {
            if ((e.X <= 5 && e.ColumnIndex > 0) || (e.X >= this.Size.Width - 5 && e.ColumnIndex < this.DataGridView.ColumnCount - 1))
            {
                Cursor.Current = Cursors.SizeWE;
                CanResize = true;
            }
            else
                CanResize = false;
            base.OnMouseMove(e);
        }
        private GraphicsPath GetPath(Point a, Point b, Point c)
        {

            GraphicsPath path = new GraphicsPath();

            path.AddLine(new Point(a.X, a.Y), new Point(b.X, b.Y));
            path.AddLine(new Point(b.X, b.Y), new Point(c.X, c.Y));
            path.AddLine(new Point(c.X, c.Y), new Point(a.X, a.Y));

            return path;
        }

        /// <summary>
        /// helper class sutable for hosts header cell
        /// </summary>
        private static class SortArrow
        {
            private static bool isArrowInUsed; 
            /// <summary>
            /// which header cell is using the arrow
            /// </summary>
            private static XHeaderCell inUsedBy;
            /// <summary>
            /// release the arrow from "inUsedBy"
            /// </summary>
            public static void ReleaseArrow()
            {
                inUsedBy.toPaint = false;
                isArrowInUsed = false;
                inUsedBy.clicked = false;
                inUsedBy = null;
            }

            /// <summary>
            /// reserve the arrow for a header cell
            /// </summary>
            /// <param name="headerCell"></param>
            /// <returns>True if the reserve request was successful, otherwise false</returns>
            public static bool ReserveArrow(XHeaderCell headerCell)
            {
                bool reversed = false;
                if (!isArrowInUsed)
                {
                    inUsedBy = headerCell;
                    isArrowInUsed = true;
                    reversed = true;
                }
                else if (headerCell.Equals(inUsedBy))
                {
                    reversed = true;
                }
                return reversed;
            }

            /// <summary>
            /// this method examines WhoReseverd with a header cell for equality 
            /// </summary>
            /// <param name="headerCell">The header cell appliar of the request</param>
            /// <returns>True if the arrow is reserved for the header cell, otherwise false.</returns>
            public static bool isArrowInUseByMe(XHeaderCell headerCell)
            {
                bool inUse = false;
                if (headerCell.Equals(inUsedBy))
                {
                    inUse = true;
                }
                return inUse;
            }
        }
    }

}

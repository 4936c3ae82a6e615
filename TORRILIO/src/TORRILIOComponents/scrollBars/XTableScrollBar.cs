/*
 * Hosts an XVerticalScrollBar inside a Label, below a header strip as tall as the table's column
 * headers. The five range properties pass straight through to the inner bar, and its ValueChanged
 * is raised again with this control as sender. When this control is resized, the inner bar is
 * resized to fill the space under the header.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using TORRILIO.Common;
using TORRILIO.TORRILIOComponents.Tables;

namespace TORRILIO.TORRILIOComponents.scrollBars
{
    public class XTableScrollBar : Label
    {
        public event EventHandler ValueChanged;

        private XVerticalScrollBar bar;
        private readonly XBaseTable owner;

        public XTableScrollBar(XBaseTable owner)
        {
            this.owner = owner;
            Init();
        }

        public int Value
        {
            get { return bar.Value; }
            set { bar.Value = value; }
        }

        public int Minimum
        {
            get { return bar.Minimum; }
            set { bar.Minimum = value; }
        }

        public int Maximum
        {
            get { return bar.Maximum; }
            set { bar.Maximum = value; }
        }

        public int LargeChange
        {
            get { return bar.LargeChange; }
            set { bar.LargeChange = value; }
        }

        public int SmallChange
        {
            get { return bar.SmallChange; }
            set { bar.SmallChange = value; }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            using (Pen border = new Pen(Color.FromArgb(140, 134, 132)))
            {
                // The line starts at the header's height, so the left border runs only beside the
                // inner bar.
                e.Graphics.DrawLine(border, new Point(0, owner.ColumnHeadersHeight), new Point(0, Height));
            }
            // With Y at -1 and width equal to Width, the top and right edges fall outside the
            // client area, so only the left and bottom edges of the header cell show.
            e.Graphics.DrawRectangle(Pens.Black, new Rectangle(0, -1, Width, owner.ColumnHeadersHeight));
        }

        private void Init()
        {
            bar = new XVerticalScrollBar();
            bar.ValueChanged += bar_ValueChanged;
            // The x offset of 1 keeps pixel column 0 free for the border line drawn in OnPaint.
            bar.Location = new Point(1, WidgetSettings.ColumnHeadersHeight);
            BackColor = WidgetSettings.ColumnHeaderBackColor;
            SizeChanged += ScrollBar_SizeChanged;
            Controls.Add(bar);
        }

        private void bar_ValueChanged(object sender, EventArgs e)
        {
            ValueChanged?.Invoke(this, e);
        }

        private void ScrollBar_SizeChanged(object sender, EventArgs e)
        {
            // For example, a 300-pixel-high control with a 25-pixel header gives the bar a height
            // of 275, and its width is one less than Width to match the x offset.
            bar.Size = new Size(Width - 1, Height - WidgetSettings.ColumnHeadersHeight);
        }
    }
}

/*
 * Text column with an XHeaderCell header and XCell cells that fills spare width and never shrinks
 * below WidgetSettings.XColumnMinWidth.
 */
using System.Windows.Forms;
using TORRILIO.Common;

namespace TORRILIO.TORRILIOComponents.Tables
{
    public class XColumn : DataGridViewTextBoxColumn
    {
        private string text;

        public XColumn(string text)
        {
            HeaderCell = new XHeaderCell();
            this.text = text;
            MinimumWidth = WidgetSettings.XColumnMinWidth;
            HeaderText = text;
            AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            CellTemplate = new XCell();
        }
    }
}

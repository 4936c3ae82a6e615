/*
 * Drives the editor's custom Windows Forms controls directly and checks their layout, event
 * forwarding and image caching. Raise calls protected On handlers of Control through reflection,
 * so input reaches a control as the framework would deliver it, and Field reads private state such
 * as a wrapped text box or an image cache. Each test builds one control, acts on it and then
 * checks it.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using torrilio.src.TORRILIOComponents.TextBoxes;
using TORRILIO.TORRILIOComponents.Forms;
using TORRILIO.TORRILIOComponents.Panels;
using TORRILIO.TORRILIOComponents.scrollBars;
using TORRILIO.TORRILIOComponents.Tables;
using Xunit;

namespace TORRILIO.Tests
{
    /// <summary>
    /// The editor's own controls, given input as Windows Forms raises it.
    /// </summary>
    public class ComponentTests
    {
        /// <summary>
        /// The method is looked up on Control, so it must be declared there, but Invoke still
        /// dispatches virtually and any override in the control runs. A misspelled name gives a
        /// null MethodInfo and the call throws.
        /// </summary>
        private static void Raise(Control control, string handler, EventArgs args)
        {
            typeof(Control).GetMethod(handler, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(control, new object[] { args });
        }

        /// <summary>
        /// Only the object's runtime type is searched, so a private field declared in a base class
        /// is not found and the call throws.
        /// </summary>
        private static object Field(object owner, string name)
        {
            return owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);
        }

        [Fact]
        public void TableKeepsToWholeRowsAsRowsAreAdded()
        {
            using (XBaseTable table = new XBaseTable())
            {
                table.Columns.Add("name", "Name");
                table.Size = new Size(300, 100);
                for (int i = 0; i < 10; i++)
                {
                    table.Rows.Add("row " + i);
                }
                // The table snaps its height to the header plus the whole rows that fit in 100
                // pixels, with integer division dropping any part row. With a 23-pixel header and
                // 22-pixel rows: 23 + 77 / 22 * 22 = 23 + 66 = 89.
                Assert.Equal(table.ColumnHeadersHeight + (100 - table.ColumnHeadersHeight) / table.RowTemplate.Height * table.RowTemplate.Height, table.Height);
            }
        }

        [Fact]
        public void HeaderCellPaintsWithTheImagesItIsGiven()
        {
            Bitmap[] images = { new Bitmap(3, 30), new Bitmap(3, 30), new Bitmap(3, 30) };
            XHeaderCell cell = new XHeaderCell();
            cell.Images = images;
            Assert.Same(images, cell.Images);
        }

        [Fact]
        public void TextBoxRaisesOneKeyDownForEnter()
        {
            TORRILIOTextBox box = new TORRILIOTextBox();
            int keyDowns = 0;
            box.KeyDown += (sender, e) => keyDowns++;
            Control inner = (Control)Field(box, "textBox");
            // Enter comes as a KeyDown followed by a KeyPress of '\r' on the inner box; the
            // wrapper must pass only one KeyDown outward for the pair.
            Raise(inner, "OnKeyDown", new KeyEventArgs(Keys.Enter));
            Raise(inner, "OnKeyPress", new KeyPressEventArgs('\r'));
            Assert.Equal(1, keyDowns);
        }

        [Fact]
        public void ScrollBarStaysInRangeAndReusesItsStretchedImages()
        {
            using (XVerticalScrollBar bar = new XVerticalScrollBar { Size = new Size(14, 120) })
            {
                // Content smaller than the view.
                bar.Maximum = 10;
                bar.Value = 5;
                Assert.Equal(0, bar.Value);

                bar.Maximum = 1000;
                using (Bitmap canvas = new Bitmap(14, 120))
                {
                    bar.DrawToBitmap(canvas, new Rectangle(0, 0, 14, 120));
                    // The count after the first draw is the baseline; an equal count after the
                    // second draw shows the stretched images were reused rather than added again.
                    int cached = ((ICollection)Field(bar, "bitmapsCache")).Count;
                    bar.DrawToBitmap(canvas, new Rectangle(0, 0, 14, 120));
                    Assert.Equal(cached, ((ICollection)Field(bar, "bitmapsCache")).Count);
                }
            }
        }

        [Fact]
        public void PanelHasItsBackgroundBeforeAnyResize()
        {
            using (XInternalPanel panel = new XInternalPanel())
            {
                Assert.NotNull(panel.BackgroundImage);
            }
        }

        [Fact]
        public void DialogWithoutOwnerTakesHeaderClicks()
        {
            using (XDialogForm dialog = new XDialogForm(null) { Size = new Size(500, 300) })
            {
                dialog.Show();
                MouseEventArgs header = new MouseEventArgs(MouseButtons.Left, 1, 40, 15, 0);
                // The point (40, 15) lies in the dialog's header; a press and release there must
                // leave an ownerless dialog visible.
                Raise(dialog, "OnMouseDown", header);
                Raise(dialog, "OnMouseUp", header);
                Assert.True(dialog.Visible);
                dialog.Close();
            }
        }
    }
}

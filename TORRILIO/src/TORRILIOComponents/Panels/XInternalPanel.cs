/*
 * Panels that paint a generated background sized to themselves, plus a subclass that lays out
 * label and text-box pairs as rows. The base panel rebuilds its background bitmap on every size
 * change. XPropertyPanel adds its rows once at construction and, when autogroup is on, moves the
 * text boxes on each later resize so they stay right-aligned.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using TORRILIO.Common;
using torrilio.src.TORRILIOComponents.TextBoxes;
using System.Collections;

namespace TORRILIO.TORRILIOComponents.Panels
{
    public class XInternalPanel : Panel
    {
        public XInternalPanel()
            : base()
        {
            Init();
        }
        protected void Init()
        {
            this.DoubleBuffered = true;
            // Subscribed before Size is set, so the initial 522 by 170 size already produces a
            // background image.
            SizeChanged += new EventHandler(XInternalWindow_SizeChanged);
            Size = new System.Drawing.Size(522, 170);
            TabIndex = 0;
            BackColor = Color.Transparent;
        }
        void XInternalWindow_SizeChanged(object sender, EventArgs e)
        {
            // The old bitmap is disposed only after the new one is assigned, so the panel never
            // holds a disposed image.
            Image previous = BackgroundImage;
            BackgroundImage = ImageUtils.InitInternalWindowBackGround(Width, Height);
            if (previous != null)
            {
                previous.Dispose();
            }
        }
    }
    public class XPropertyPanel : XInternalPanel
    {
        bool autogroup = true;
        DictionaryEntry[] entries;
        /// <summary>
        /// Each entry pairs a Label key with a TORRILIOTextBox value; with autogroup on, rows are
        /// laid out 29 pixels apart.
        /// </summary>
        public XPropertyPanel(DictionaryEntry[] entries, bool autogroup)
            : base()
        {
            this.autogroup = autogroup;
            this.entries = entries;
            InitializeDynamicFields(entries);
            // Hooked after the base handler, so on resize the background is rebuilt before the
            // text boxes move; rows built in the constructor used the base width of 522.
            SizeChanged += new EventHandler(XPropertyWindow_SizeChanged);
        }

        void XPropertyWindow_SizeChanged(object sender, EventArgs e)
        {
            if (autogroup)
            {
                TORRILIOTextBox textBox;
                // The row offset is the array index, so a skipped entry still leaves an empty row;
                // entry 2 goes to y = 41 + 29 * 2 = 99.
                for (int i = 0; i < entries.Length; i++)
                {
                    // Entries that construction skipped are skipped here too.
                    textBox = entries[i].Value as TORRILIOTextBox;
                    if (textBox != null)
                        textBox.Location = new Point(Width - WidgetSettings.RegularTextBoxWidth - 65, 41 + 29 * i);

                }
            }
        }
        void InitializeDynamicFields(DictionaryEntry[] entries)
        {
            for (int i = 0; i < entries.Length; i++)
            {
                Label lbl = entries[i].Key as Label;
                TORRILIOTextBox txt = entries[i].Value as TORRILIOTextBox;

                if (lbl != null && txt != null)
                {
                    lbl.AutoSize = true;
                    lbl.BackColor = Color.Transparent;
                    lbl.ForeColor = Color.FromArgb(68, 68, 68);
                    lbl.Font = WidgetSettings.DialogFont;

                    if (autogroup)
                    {
                        // Labels sit at a fixed x of 57, one pixel below their text box, and are
                        // not moved on resize.
                        lbl.Location = new System.Drawing.Point(57, 42 + 29 * i);
                        txt.Height = 19;
                        txt.Location = new Point(Width - WidgetSettings.RegularTextBoxWidth - 65, 41 + 29 * i);
                        txt.Width = WidgetSettings.RegularTextBoxWidth;
                    }

                    Controls.Add(lbl);
                    Controls.Add(txt);
                }
                else if (TORRILIOApplication.log.IsErrorEnabled)
                {
                    // Pairs missing a Label key or a TORRILIOTextBox value are not added, and are
                    // logged only when error logging is enabled.
                    TORRILIOApplication.log.Error("label or textBox were null");
                }
            }
        }
    }
}

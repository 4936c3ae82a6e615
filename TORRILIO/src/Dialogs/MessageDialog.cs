using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

using TORRILIO.Common;
using TORRILIO.TORRILIOComponents.Panels;

using TORRILIO.TORRILIOComponents.Forms;

namespace TORRILIO.Dialogs {
	/// <summary>
	/// Message box with one icon per MessageType, a bold message, and one button per entry in keys.
	/// ClickedButton gives the pressed button's index in keys.
	/// </summary>
	public class MessageDialog : XGenericDialogForm {

        public enum MessageType { Error = 0, Info = 1, Tip = 2, Warning = 3 }

        private const int MinimumWidth = 500;

        private static Dictionary<MessageType, Bitmap> messagePictures;

        static MessageDialog() {
            messagePictures = new Dictionary<MessageType, Bitmap>();
            messagePictures.Add(MessageType.Error, torrilio.Properties.Resources.Msg_Error);
            messagePictures.Add(MessageType.Info, torrilio.Properties.Resources.Msg_Info);
            messagePictures.Add(MessageType.Tip, torrilio.Properties.Resources.Msg_Tip);
            messagePictures.Add(MessageType.Warning, torrilio.Properties.Resources.Msg_Warning);
        }

		public MessageDialog(XGrayOutableForm parent, string title, string message, string[] keys, MessageType type) : base(parent) {
			Init(title, message, keys, type);
		}

        private void Init(string title, string message, string[] keys, MessageType type) {

            // Throws KeyNotFoundException for a type outside the four defined values.
            Bitmap p = messagePictures[type];

			SuspendLayout();
			XInternalPanel xip = new XInternalPanel();
            DBPanel p2 = new DBPanel();
			p2.Location = new Point(25, 25);
			p2.Size = new Size(MinimumWidth, 119);

			PictureBox pb = new PictureBox();
			pb.Size = new Size(p.Width, p.Height);
			pb.Location = new Point(10, 0);
            pb.Image = p;

			XAALabel l = new XAALabel();
			l.AutoSize = false;
			l.Width = MinimumWidth;
			l.Height = 200;
            l.Text = message;
			l.Font = new Font("Microsoft Sans Serif", 9.75F, FontStyle.Bold, GraphicsUnit.Point, ((Byte)(204)));
			int v = (xip.Height - l.Height) / 2 - 50;
			l.Location = new Point(150, v);

			p2.Controls.Add(l);
			p2.Controls.Add(pb);
			xip.Controls.Add(p2);
			xip.BackColor = Color.Transparent;
			// The panel grows to the label's right edge plus 50 px. A label ending at 650 gives a
			// 700 px panel inside a 710 px container, never narrower than 500.
			p2.Width = l.Right + 50;
			p2.Height = (pb.Bottom > l.Bottom ? pb.Bottom : l.Bottom) + 50;
			xip.Size = new Size(p2.Width + 10, p2.Height + 10);

			if (xip.Width < MinimumWidth) {
				xip.Width = MinimumWidth;
			}


			InitializeComponent(title, keys, true, xip);
			// These handlers are added after the base class's, so on a click the dialog is hidden
			// first and clickedButton is set right after, in the same click.
			for (int i = 0; i < buttons.Length; i++) {
				buttons[i].Click += new EventHandler(About_Closed);
			}
			ResumeLayout(false);
			// keys must hold at least one name, or this index fails.
			buttons[0].Default = true;
		}

		private void About_Closed(object sender, EventArgs e) {
			for (int i = 0; i < buttons.Length; i++) {
				if (buttons[i].Equals(sender)) {
					clickedButton = i;
				}
			}
		}

        private class DBPanel : Panel {

            public DBPanel() {
                DoubleBuffered = true;            
            }
        }


        /**
		 * Antialiased label.
		 */
		private class XAALabel : Label {

			public XAALabel() {
				ForeColor = Color.FromArgb(68, 68, 68);
			}

            protected override void OnPaint(PaintEventArgs e) {
                
                e.Graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
                // Text is always drawn in a fixed 480x120 box starting 75 px down, whatever the
                // label's size; text beyond it is clipped.
                SizeF s = new SizeF(480, 120);
                PointF p = new PointF(0,75);
                RectangleF r = new RectangleF(p, s);
                using (System.Drawing.SolidBrush brush = new System.Drawing.SolidBrush(ForeColor)) {
                    e.Graphics.DrawString(Text, Font, brush, r);
                }
            }
        }
    }
}

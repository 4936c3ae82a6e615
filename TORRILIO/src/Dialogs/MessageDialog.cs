/*
 * Builds a message box over a grayed-out parent form, showing a type-specific icon beside a bold,
 * antialiased message above one button per key string. The static constructor maps each
 * MessageType to its bitmap once. Init lays out the picture and label and sizes the panel around
 * them. It then hands the panel to the base InitializeComponent, which creates the buttons array,
 * so click handlers can only be attached after that call. Each click records the button's index in
 * clickedButton, and the first button is made the default.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

using TORRILIO.Common;
using TORRILIO.TORRILIOComponents.Panels;

using TORRILIO.TORRILIOComponents.Forms;

namespace TORRILIO.Dialogs {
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

            // A value outside the four enum members has no entry and throws KeyNotFoundException.
            Bitmap picture = messagePictures[type];

			SuspendLayout();
			XInternalPanel internalPanel = new XInternalPanel();
            DBPanel messagePanel = new DBPanel();
			messagePanel.Location = new Point(25, 25);
			messagePanel.Size = new Size(MinimumWidth, 119);

			PictureBox pictureBox = new PictureBox();
			pictureBox.Size = new Size(picture.Width, picture.Height);
			pictureBox.Location = new Point(10, 0);
            pictureBox.Image = picture;

			XAALabel messageLabel = new XAALabel();
			messageLabel.AutoSize = false;
			messageLabel.Width = MinimumWidth;
			messageLabel.Height = 200;
            messageLabel.Text = message;
			messageLabel.Font = new Font("Microsoft Sans Serif", 9.75F, FontStyle.Bold, GraphicsUnit.Point, ((Byte)(204)));
			// Uses the internal panel's height before it is resized below, so the label's top
			// depends on that panel's initial size.
			int labelTop = (internalPanel.Height - messageLabel.Height) / 2 - 50;
			messageLabel.Location = new Point(150, labelTop);

			messagePanel.Controls.Add(messageLabel);
			messagePanel.Controls.Add(pictureBox);
			internalPanel.Controls.Add(messagePanel);
			internalPanel.BackColor = Color.Transparent;
			// Worked sizes: the label sits at x 150 and is 500 wide, so its Right is 650, the
			// message panel becomes 700 wide and the internal panel 710.
			messagePanel.Width = messageLabel.Right + 50;
			messagePanel.Height = (pictureBox.Bottom > messageLabel.Bottom ? pictureBox.Bottom : messageLabel.Bottom) + 50;
			internalPanel.Size = new Size(messagePanel.Width + 10, messagePanel.Height + 10);

			if (internalPanel.Width < MinimumWidth) {
				internalPanel.Width = MinimumWidth;
			}


			InitializeComponent(title, keys, true, internalPanel);
			// The base already hooked XDialog_Click to each button and runs it first, hiding the
			// dialog because autoClose is true; this handler then records which button it was.
			for (int i = 0; i < buttons.Length; i++) {
				buttons[i].Click += new EventHandler(Button_Clicked);
			}
			ResumeLayout(false);
			// With an empty keys array there is no button 0 and this throws
			// IndexOutOfRangeException.
			buttons[0].Default = true;
		}

		/// <summary>
		/// Compares the sender against every button; if none matches, clickedButton keeps its
		/// previous value, which starts at -1.
		/// </summary>
		private void Button_Clicked(object sender, EventArgs e) {
			for (int i = 0; i < buttons.Length; i++) {
				if (buttons[i].Equals(sender)) {
					clickedButton = i;
				}
			}
		}

        /// <summary>
        /// Panel with double buffering switched on, so the icon and label are painted off-screen
        /// before being shown.
        /// </summary>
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

            /// <summary>
            /// Replaces the label's normal drawing: the text is wrapped into a fixed 480 by 120
            /// rectangle starting 75 pixels down, regardless of the label's own size or alignment.
            /// </summary>
            protected override void OnPaint(PaintEventArgs e) {
                
                e.Graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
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

/*
 * Wraps a borderless TextBox in a Panel to give it a custom one-pixel border and vertical
 * centring. The inner box fills the panel's width on every resize. Its key and text events are
 * re-raised with the panel as sender, and Text, Font and UseSystemPasswordChar pass straight
 * through to it. The border is painted on the parent's surface, so the panel follows ParentChanged
 * to keep one Paint subscription on its current parent.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using TORRILIO.Common;

namespace torrilio.src.TORRILIOComponents.TextBoxes
{
    public class TORRILIOTextBox : Panel
    {
        #region Variables

        private Control parent;
        private TextBox textBox;

        #endregion

        public TORRILIOTextBox()
        {
            BorderColor = WidgetSettings.BorderColor;
            ParentChanged += new EventHandler(TORRILIOTextBox_ParentChanged);

            // Height is set while no SizeChanged handler is attached yet; that handler reads
            // textBox, which is created only afterwards.
            this.Height = WidgetSettings.RegularTextBoxHeight;
            textBox = new NoBeepTextBox(this);
            textBox.BorderStyle = BorderStyle.None;
            // Copying the inner box's colour makes the panel margins around it look like part of
            // the field.
            BackColor = textBox.BackColor;
            Controls.Add(textBox);
            SizeChanged += new EventHandler(TORRILIOTextBox_SizeChanged);

            textBox.KeyDown += new KeyEventHandler(textBox_KeyDown);
            textBox.TextChanged += new EventHandler(textBox_TextChanged);
        }

        #region Public Events

        /// <summary>
        /// These hide the inherited Control events; handlers added through a TORRILIOTextBox
        /// reference receive the inner box's events with this panel as sender.
        /// </summary>
        public event KeyEventHandler KeyDown;
        public event EventHandler TextChanged;

        #endregion

        #region Public Properties

        public Font Font
        {
            get { return textBox.Font; }
            set { textBox.Font = value; }
        }

        public bool UseSystemPasswordChar
        {
            get { return textBox.UseSystemPasswordChar; }
            // The layout handler is re-run so the inner box is re-centred after the change.
            set { textBox.UseSystemPasswordChar = value; TORRILIOTextBox_SizeChanged(this, EventArgs.Empty); }
        }

        public Color BorderColor { get; set; }

        /// <summary>
        /// Hides Control.Text rather than overriding it, so only code holding a TORRILIOTextBox
        /// reference reaches the inner box's text.
        /// </summary>
        public string Text
        {
            get { return textBox.Text; }
            set { textBox.Text = value; }
        }

        #endregion
 

        #region Private Methods
        void textBox_TextChanged(object sender, EventArgs e)
        {
            if (TextChanged != null)
            {
                TextChanged(this, e);
            }
        }

        void textBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (KeyDown != null)
            {
                KeyDown(this, e);
            }
           
        }
        void TORRILIOTextBox_SizeChanged(object sender, EventArgs e)
        {
            textBox.Width = this.Width - 1;
            // Example: a 150 by 21 panel holding a 17-high inner box gives width 149 at x 1 and y
            // = (21 - 17) / 2 = 2.
            textBox.Location = new Point(1, (this.Height - textBox.Height) / 2);
        }

        void TORRILIOTextBox_ParentChanged(object sender, EventArgs e)
        {
            // Unsubscribing from the previous parent first stops a moved box from still painting
            // its border there.
            if (parent != null)
            {
                parent.Paint -= new PaintEventHandler(Parent_Paint);
            }
            if (Parent != null)
            {
                parent = Parent;
                Parent.Paint += new PaintEventHandler(Parent_Paint);
            }
        }
        private void Parent_Paint(object sender, PaintEventArgs e)
        {
            // The rectangle is one pixel larger on each side, in parent coordinates, so the border
            // surrounds the panel; a box at (100, 40) sized 150 by 21 gets (99, 39, 152, 23).
            Rectangle r = new Rectangle(this.Left - 1, this.Top - 1, this.Width + 2, this.Height + 2);
            ControlPaint.DrawBorder(e.Graphics, r, BorderColor, ButtonBorderStyle.Solid);
        }

        #endregion

        #region Nested Classes

        private class NoBeepTextBox : TextBox
        {
            TORRILIOTextBox container;
            internal NoBeepTextBox(TORRILIOTextBox container)
                : base()
            {
                this.container = container;
            }

            /// <summary>
            /// Enter and Escape, already raised as KeyDown, are marked handled, which stops the
            /// single-line TextBox beep.
            /// </summary>
            protected override void OnKeyPress(KeyPressEventArgs e)
            {
                if (e.KeyChar == '\r')
                {
                    e.Handled = true;
                }
                else if (e.KeyChar == (char)Keys.Escape)
                {
                    e.Handled = true;
                }
                // The base call still raises KeyPress, now with Handled set.
                base.OnKeyPress(e);
            }
        }

        #endregion

    }
}

/*
 * Extends the framed dialog with a content panel above a centered row of buttons, one per name
 * passed in. A subclass builds its panel and then calls InitializeComponent, which creates the
 * buttons, places the panel at (32, 52) and sizes the form around both. Clicking a button marks
 * the dialog closed and, when autoClose is set, hides it. clickedButton stays -1 unless a subclass
 * records an index.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using TORRILIO.TORRILIOComponents.Panels;
using TORRILIO.TORRILIOComponents.Buttons;

using TORRILIO.Dialogs;

using TORRILIO.Common;

namespace TORRILIO.TORRILIOComponents.Forms {
    public class XGenericDialogForm : XDialogForm {

        protected string title;

        protected XButton[] buttons;

        protected int clickedButton = -1;

        /// <summary>
        /// Conventional indexes of the OK and Cancel buttons in the buttons array.
        /// </summary>
        internal const int Ok = 0;

        internal const int Cancel = 1;

        private bool autoClose;

        private Panel inputPanel;

        private Panel buttonsGroup;

        public XGenericDialogForm(XGrayOutableForm parent)
            : base(parent) {
        }

        public int ClickedButton {
            get { return clickedButton; }
        }

        protected void InitializeComponent(string title, string[] buttonNames, bool autoClose, XInternalPanel internalPanel) {
            ShowInTaskbar = false;
            this.autoClose = autoClose;
            inputPanel = internalPanel;
            inputPanel.SuspendLayout();
            SuspendLayout();
            InitializeDynamicFields(buttonNames);
            buttonsGroup = new XButtonsGroupPanel(buttons);
            buttonsGroup.Name = "buttonsGroup";
            buttonsGroup.TabIndex = 0;
            inputPanel.Location = new Point(32, 52);
            Width = inputPanel.Width + 66;
            Height = inputPanel.Height + buttonsGroup.Height + 110;
            buttonsGroup.Location = new Point(((Width - buttonsGroup.Width) / 2) - 2, (inputPanel.Bottom + 16));
            Controls.Add(inputPanel);
            Controls.Add(buttonsGroup);
            this.Name = "XDialog";
            Text = title;
            inputPanel.ResumeLayout(false);
            ResumeLayout(false);
        }

        private void InitializeDynamicFields(string[] buttonNames) {
            buttons = new XButton[buttonNames.Length];
            for (int i = 0; i < buttons.Length; i++) {
                buttons[i] = new XButton();
                buttons[i].Name = buttonNames[i];
                buttons[i].Size = new Size(90, 25);
                buttons[i].Text = buttonNames[i];
                buttons[i].BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
                buttons[i].Font = WidgetSettings.XButtonFont;
                buttons[i].Click += new EventHandler(XDialog_Click);
                buttons[i].KeyDown += new KeyEventHandler(XDialog_KeyDown);
            }
        }

        /// <summary>
        /// Escape closes the dialog the same way a click does, but raises no Click event, so
        /// handlers that record the clicked index do not run.
        /// </summary>
        private void XDialog_KeyDown(object sender, KeyEventArgs e) {
            if (e.KeyCode == Keys.Escape) {
                XDialog_Click(sender, e);
            }
        }

        private void XDialog_Click(object sender, EventArgs e) {
            closed = true;
            if (autoClose) {
                Visible = false;
            }
        }
    }
}

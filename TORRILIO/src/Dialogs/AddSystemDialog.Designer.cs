using System;
using System.Windows.Forms;
using TORRILIO.TORRILIOComponents.Forms;
using TORRILIO.TORRILIOComponents.Buttons;
using TORRILIO.Common;
using torrilio.src.TORRILIOComponents.TextBoxes;
using TORRILIO.TORRILIOComponents.Panels;
using System.Collections;
using System.Drawing;
using System.Drawing.Text;

namespace TORRILIO.Dialogs
{
    public class AddSystemDialog : XGenericDialogForm
    {

        private TORRILIOTextBox userBox;
        private TORRILIOTextBox passwordBox;
        private TORRILIOTextBox hostBox;
        private CheckBox enableReplicatedSnapshots;
        private AddSystemDialogResult createSystemDialogResult;

        public void setBoxValue(string username, string password, string hostname, bool enableReplicatedSnapshotsValue)
        {
            userBox.Text = username;
            passwordBox.Text = password;
            hostBox.Text = hostname;
            enableReplicatedSnapshots.Checked = enableReplicatedSnapshotsValue;
        }

        public AddSystemDialog(XGrayOutableForm parent) :
            base(parent)
        {
            SuspendLayout();

            DictionaryEntry[] pairs = new DictionaryEntry[3];

            #region Text Boxes

            userBox = new TORRILIOTextBox();
            userBox.TextChanged += new EventHandler(Validate_Text);
            userBox.KeyDown += new KeyEventHandler(GotKeyDown);

            passwordBox = new TORRILIOTextBox();
            passwordBox.TextChanged += new System.EventHandler(Validate_Text);
            passwordBox.KeyDown += new KeyEventHandler(GotKeyDown);

            hostBox = new TORRILIOTextBox();
            hostBox.TextChanged += new EventHandler(Validate_Text);
            hostBox.KeyDown += new KeyEventHandler(GotKeyDown);

            #endregion
            this.VisibleChanged += new System.EventHandler(CreateSystem_VisibleChanged);
            
            Label userLabel = new AALabel();
            userLabel.Text = "Username:";

            Label passwordLabel = new AALabel();
            passwordLabel.Text = "Password:";
            passwordBox.UseSystemPasswordChar = true;

            Label hostLabel = new AALabel();
            hostLabel.Text = "IP/Hostname:";

            pairs[0] = new DictionaryEntry(userLabel, userBox);
            pairs[1] = new DictionaryEntry(passwordLabel, passwordBox);
            pairs[2] = new DictionaryEntry(hostLabel, hostBox);


            XInternalPanel internalPanel = new XPropertyPanel(pairs, true);
             
            CheckBox enableReplicatedSnapshots = new CheckBox();
            enableReplicatedSnapshots.Location = new Point(internalPanel.Width - WidgetSettings.RegularTextBoxWidth - 86, 122);
            enableReplicatedSnapshots.Width = 20;
            internalPanel.Controls.Add(enableReplicatedSnapshots);
            this.enableReplicatedSnapshots = enableReplicatedSnapshots;


            Label enableReplicatedSnapshotsLabel = new AALabel();
            enableReplicatedSnapshotsLabel.Text = "Enable Mirrored Snapshots";
            enableReplicatedSnapshotsLabel.AutoSize = true;
            enableReplicatedSnapshotsLabel.BackColor = Color.Transparent;
            enableReplicatedSnapshotsLabel.ForeColor = Color.FromArgb(68, 68, 68);
            enableReplicatedSnapshotsLabel.Font = WidgetSettings.DialogCheckBoxFont;
            enableReplicatedSnapshotsLabel.Location = new System.Drawing.Point(internalPanel.Width - WidgetSettings.RegularTextBoxWidth - 64, 127);
            internalPanel.Controls.Add(enableReplicatedSnapshotsLabel);


            internalPanel.Height = 163;
            internalPanel.Width = 502;

            InitializeComponent("Add Storage System", new string[] { "Add", "Cancel" }, false, internalPanel);

            buttons[Ok].Click += new EventHandler(CreateSystem_Added);
            buttons[Ok].GotFocus += new EventHandler(Ok_GotFocus);

            buttons[Cancel].Click += new EventHandler(CreateSystem_Canceled);
            buttons[Cancel].GotFocus += new EventHandler(Cancel_GotFocus);
            buttons[Cancel].LostFocus += new EventHandler(Ok_GotFocus);

            Validate_Text(null, null);

            ResumeLayout(false);

        }

        public string Password 
        {
            get { return passwordBox.Text;}
        }
        public string User
        {
            get { return userBox.Text; }
        }
        public string Host
        {
            get { return hostBox.Text; }
        }

        public bool EnableReplicated
        {
            get { return enableReplicatedSnapshots.Checked; }
        }

        public AddSystemDialogResult CreateSystemDialogResult
        {
            get
            {
                createSystemDialogResult.hostName = Host;
                createSystemDialogResult.userName = User;
                createSystemDialogResult.password = Password;
                createSystemDialogResult.enableReplicatedSnapshots = EnableReplicated;
                return this.createSystemDialogResult;
            }
        }

        private void CreateSystem_VisibleChanged(object sender, EventArgs e)
        {
            userBox.Focus();
        }
        private void GotKeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Escape || e.KeyCode == Keys.Return)
            {
                if (e.KeyCode == Keys.Escape)
                {
                    this.CreateSystem_Canceled(this, e); closed = true;
                }
                else if (e.KeyCode == Keys.Return)
                {
                    if (buttons[Ok].Default)
                        CreateSystem_Added(this, e);
                    else
                        CreateSystem_Canceled(this, e);
                    closed = true;
                }
            }
        }

        private void Validate_Text(object sender, EventArgs e)
        {
            if (userBox.Text.Length > 0 && hostBox.Text.Length > 0 && passwordBox.Text.Length > 0)
            {
                buttons[Cancel].Default = false;
                buttons[Ok].Enabled = true;
                this.buttons[Ok].Default = true;
            }
            else
            {
                //if one or more empty boxes
                buttons[Cancel].Default = true;
                buttons[Ok].Default = false;
                buttons[Ok].Enabled = false;
            }
        }
        private void CreateSystem_Canceled(object sender, EventArgs e)
        {
            createSystemDialogResult.ButtonID = Cancel;
            Visible = false;
        }
        private void CreateSystem_Added(object sender, EventArgs e)
        {
            createSystemDialogResult.ButtonID = Ok;
            this.Visible = false;
        }

        #region Weirdness

        private void Ok_GotFocus(object sender, EventArgs e)
        {
            if (buttons[Ok].Enabled == true)
            {
                this.buttons[Cancel].Default = false;
                this.buttons[Ok].Default = true;
            }
        }

        private void Cancel_GotFocus(object sender, EventArgs e)
        {
            this.buttons[Cancel].Default = true;
            this.buttons[Ok].Default = false;
        }

        #endregion


        private class AALabel : Label
        {
            protected override void OnPaint(PaintEventArgs e)
            {
                e.Graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                using (SolidBrush brush = new SolidBrush(ForeColor))
                {
                    e.Graphics.DrawString(Text, Font, brush, new Point(1, 0));
                }
            }
        }


        public class TORRILIOCheckBox : CheckBox
        {
        }

    }

}

/*
 * Carries what a dialog hands back: the pressed button's ID, user name, password, host name and
 * two flags; setting ButtonID also marks the result initialized.
 */
using System;
using System.Windows.Forms;

namespace TORRILIO.Dialogs {
    public struct AddSystemDialogResult {

        public int ButtonID {
            get { return buttonID; }
            set {
                buttonID = value;
                IsInitialized = true;
            }
        }

        public bool IsInitialized { get; private set; }

        private int buttonID;
        public string userName, password, hostName;
        public Boolean enableReplicatedSnapshots;
        public Boolean isShowOlvmHint;
    }
}

/*
 * Shows the application's dialogs one at a time. WaitForComplete disables the owner form, shows
 * the dialog, and pumps Windows messages every 50 ms until the dialog reports that it is closed.
 * CurrentDialog is shared static state. While a dialog is open, Init refuses a new one, and the
 * Show methods return -1, or a result whose ButtonID is -1, without showing anything. A null owner
 * is replaced by XGrayOutableForm.Current.
 */
using System;
using TORRILIO.TORRILIOComponents.Forms;
using System.Windows.Forms;
using torrilio;

namespace TORRILIO.Dialogs
{
    public class XDialogs
    {
        private const int checkInterval = 50;// check dialogs status interval
        private  static XGenericDialogForm CurrentDialog;

        public static int ShowMessageDialog(XGrayOutableForm owner, string text, string caption,
                                       string[] keys, MessageDialog.MessageType type)
        {
            if (!Init(ref owner)) return -1;
            if (owner == null)
                owner = XGrayOutableForm.Current;
            MessageDialog dlg = new MessageDialog(owner, caption, text, keys, type);
            WaitForComplete(dlg, owner);
            return dlg.ClickedButton;
        }
        /// <summary>
        /// Shows only the exception's message text. If another dialog is already open, nothing is
        /// shown and -1 is returned.
        /// </summary>
        public static int ShowMessageDialogError(Exception e)
        {
            return ShowMessageDialog(null, e.Message, "Error !", new string[]{ "Close" }, MessageDialog.MessageType.Error);

        }
        public static AddSystemDialogResult  ShowCreateSystemDialog(XGrayOutableForm owner)
        {
            if(!Init(ref owner)) return new AddSystemDialogResult(){ButtonID=-1 } ;
            AddSystemDialog dlg = new AddSystemDialog(owner);
            WaitForComplete(dlg, owner);
            // The result is read before Dispose so it is still available after the form is
            // released.
            AddSystemDialogResult res = dlg.CreateSystemDialogResult;
            dlg.Dispose();
            return res;
        }
        public static AddSystemDialogResult ShowCreateSystemDialog(XGrayOutableForm owner, string username, string password, string hostname,bool enableReplicatedSnapshotsValue)
        {
            if (!Init(ref owner)) return new AddSystemDialogResult() { ButtonID = -1 };
            AddSystemDialog dlg = new AddSystemDialog(owner);
            dlg.setBoxValue(username, password, hostname,enableReplicatedSnapshotsValue);
            WaitForComplete(dlg, owner);
            AddSystemDialogResult res = dlg.CreateSystemDialogResult;
            dlg.Dispose();
            return res;
        }
        public static void ShowAboutDialog(XGrayOutableForm owner)
        {
            if (!Init(ref owner)) return;
            AboutDialog dlg = new AboutDialog(owner);
            WaitForComplete(dlg, owner);
        }
        /// <summary>
        /// owner is not used here: null is passed on, so the note appears over
        /// XGrayOutableForm.Current.
        /// </summary>
        public static void ShowOlvmNoteDialog(XGrayOutableForm owner)
        {
            string text = torrilio.Properties.Resources.Str_OLVM_Note_Text;
            string title = torrilio.Properties.Resources.Str_OLVM_Note_Title;
            ShowMessageDialog(null, text, title, 
                new string[] { "Close" }, MessageDialog.MessageType.Info);
        }
        /// <summary>
        /// Must run on the UI thread, because Application.DoEvents keeps the application responsive
        /// while this call blocks. The Sleep limits polling to about 20 checks a second.
        /// CurrentDialog is set first, so any Show call made during DoEvents is rejected by Init.
        /// </summary>
        private static void WaitForComplete(XGenericDialogForm dialog, XGrayOutableForm owner)
        {
            CurrentDialog = dialog;
            owner.Disabled = true;
            dialog.Show();
            while (!dialog.IsClosed)
            {
                Application.DoEvents();
                System.Threading.Thread.Sleep(checkInterval);
            }
            if (owner.Disabled)
                owner.Disabled = false;
            // Clearing CurrentDialog lets the next Show call pass Init.
            CurrentDialog = null;
        }
        private static bool Init(ref XGrayOutableForm owner )
        {
            if (CurrentDialog != null) return false;
            if (owner == null) owner= XGrayOutableForm.Current;
            return true;
        }
    }
}

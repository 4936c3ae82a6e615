/*
 * Holds the fixed text the interface shows: menu, button, window and dialog titles, table column
 * headers and error messages, plus font family names and the ellipsis used when text is shortened.
 */
using System;

namespace TORRILIO.Common
{
    public class Constants
    {
        public const char dotChar = '.';
        /// <summary>
        /// ImageUtils.GetString appends this when it shortens text, and it stops once the text has
        /// shrunk to exactly this string.
        /// </summary>
        public const string ellipsis = "...";

        /// <summary>
        /// These are family names, not Font objects; ImageUtils.GetString takes a name like these
        /// and builds a FontFamily from it, which needs the font to be installed.
        /// </summary>
        public const string fontMicrosoftSansSerif = "Microsoft Sans Serif";
        public const string fontArial  = "Arial";

        /* Button Titles */
        public const string buttonAdd = "Add";
        public const string buttonCancel = "Cancel";
        public const string buttonClose = "Close";

        /* Window Titles */
        public const string titleWindow = "Machine Pool Editor";

        /* Table Title Lables */
        public const string titleTable = "Systems";

        /* Menu item Titles */
        public const string menuItemNewSystem  = "New System";
        public const string menuItemFile  = "File";
        /// <summary>
        /// The tab separates the label from the shortcut text that a menu item shows at its right
        /// edge; the string by itself registers no key binding.
        /// </summary>
        public const string menuItemExit  = "Exit\tAlt-F4";
        public const string menuItemAbout  = "About";
        public const string menuItemHelp  = "Help";
        public const string lblFileName = "Filename";

        /* About Dialog Box */
        public const string panelAboutTitel = "About"; 
        public const string panelAboutText = "This is TORRILIO pilot";

        /* Add System  Dialog Box */
        public const string panelAddSystemTitel = "Add Storage System"; 
        public const string panelAddSystemUserText = "Username:";
        public const string panelAddSystemPasswordText = "Password:";
        public const string panelAddSystemIpHostNameText = "IP/Hostname:";
        public const string panelAddSystemEnableReplicatedSnapshots = "Enable Mirrored Snapshots";

        /* Table columns Headlines */
        public const string headlineUserName = "Username";
        /// <summary>
        /// headlineIp matches panelAddSystemIpHostNameText except for the trailing colon, so
        /// changing only one of them puts the dialog label and the table header out of step.
        /// </summary>
        public const string headlineIp = "IP/Hostname";
        public const string headlineSystemName = "System Name";
        public const string headlineSystemSerial = "System Serial";
        public const string headlineSystemVersion = "System Version";
        public const string headlineCreateMirrorSnapshots = "Mirrored Snapshots";
        public const string headlineOLVMTarget = "Hyper-Scale Mobility Target";

        /* Errors */
        public const string errSystemAlreadyExists = "System already exists";
        public const string errSystemDoNotExists = "System do NOT exists";

        /* Not Applicable*/
        public const string NA = "N/A";
    }
}

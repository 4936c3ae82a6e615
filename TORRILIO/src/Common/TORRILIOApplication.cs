/*
 * Starts the desktop program: it configures log4net from a file, resolves the machine pool path,
 * creates the main window and runs the message loop until that window closes. The window is
 * rebuilt whenever the display settings change. Any exception that escapes these steps is logged
 * as fatal and shown in a message box.
 */
using System;
using System.IO;
using System.Windows.Forms;
using log4net.Config;
using log4net;
using TORRILIO.Windows;
using xProvDotNet;
using Microsoft.Win32;

namespace TORRILIO.Common
{
    public class TORRILIOApplication : BaseTORRILIOApplication
    {
        internal static readonly ILog log = LogManager.GetLogger(typeof(TORRILIOApplication));
        private static MainForm mainForm;

        [STAThread]
        public static void Main()
        {
            try
            {
                // Set log4net configurations
                log4net.Config.XmlConfigurator.Configure(new FileInfo("log4netConfig.xml"));
                log.Info("Starting TORRILIO GUI");

                BaseTORRILIOApplication.initRepository();

                // enable visual styles
                Application.EnableVisualStyles();
                // WinForms throws if this is called after a window exists, so it has to come
                // before the MainForm constructor.
                Application.SetCompatibleTextRenderingDefault(false);

                // create the main window
                mainForm = new MainForm();

                //  Register to DisplaySettingsChanged event, reinit window if changed
                SystemEvents.DisplaySettingsChanged += new EventHandler(SystemEvents_DisplaySettingsChanged);

                Application.Run(mainForm);
                log.Info("Exiting TORRILIO GUI");
            }
            catch (Exception e)
            {
                log.Fatal(e.Message, e);
                MessageBox.Show("Fatal Error : " + e.Message);
            }
            // Removing a new delegate instance works because delegates compare equal by target and
            // method; this line runs after both a normal exit and a caught error.
            SystemEvents.DisplaySettingsChanged -= new EventHandler(SystemEvents_DisplaySettingsChanged);
        }

        private static void SystemEvents_DisplaySettingsChanged(object sender, EventArgs e)
        {
            mainForm.InitWindow();
        }
    }
}

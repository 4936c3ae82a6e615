/*
 * Resolves the path of the machine pool XML file into a static property that only this class can
 * set; the property stays null until initRepository runs.
 */
using System;
using System.Windows.Forms;
using log4net.Config;
using log4net;
using TORRILIO.Windows;
using xProvDotNet;
using Microsoft.Win32;

namespace TORRILIO.Common
{
    public class BaseTORRILIOApplication
    {
        public static String Repository
        {
            get;
            private set;
        }

        protected static void initRepository()
        {
            Repository = "c:\\MachinePool.xml";

            // A missing registry key or a non-string value leaves the fixed default path in place.
            RegistryKey root = Registry.LocalMachine.OpenSubKey(xProvider.registryRoot);
            if (root != null)
            {
                string rep = root.GetValue(xProvider.MachinePoolRegistryKey) as string;
                if (rep != null)
                    Repository = rep;
                root.Close();
            }
        }
    }
}

/*
 * Shows an info message dialog with one default OK button. Its text is a resource string followed
 * by the version of the loaded assembly whose manifest module is xProvDotNet.dll. The version is
 * looked up once, when the class is first used.
 */
using System;
using TORRILIO.TORRILIOComponents.Forms;
using System.Windows.Forms;
using torrilio;
using System.Reflection;
using TORRILIO.Common;

namespace TORRILIO.Dialogs
{
   public class AboutDialog:MessageDialog
   {
       private static string version = initVersion();
       public event EventHandler DialogClosed;
       public AboutDialog(XGrayOutableForm parent)
           : base(parent, torrilio.Properties.Resources.Str_About_Title, AboutText, new string[] { "OK" }, MessageType.Info) 
       {
           buttons[0].Default = true;
       }
       static string AboutText
       {
           get { return torrilio.Properties.Resources.Str_About_Text + version; }
       }
       /// <summary>
       /// Forwards the close to any DialogClosed subscribers with this dialog as the sender, and
       /// does nothing when there are none.
       /// </summary>
       private void About_Closed(object sender, EventArgs e)
       {
           if (DialogClosed != null)
               DialogClosed(this, e);
       }
       static private string initVersion()
       {
           // Stays "Unknown" if no matching assembly is loaded or the search throws. Errors are
           // logged, not rethrown.
           string res = "Unknown";
           try
           {
               System.Reflection.Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies(); 
               foreach (System.Reflection.Assembly  assm in assemblies)
               {
                   if (assm.ManifestModule.Name.Equals("xProvDotNet.dll"))
                   {
                       res = assm.GetName().Version.ToString();
                       break;
                   }
               }
           }
           catch (Exception e)
           {
               TORRILIOApplication.log.Error(e.Message, e);
           }
           return res;
       }
    }

}

using System;
using System.ComponentModel;
using System.Configuration.Install;
using System.Collections;
using System.IO;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Diagnostics;
using COMAdmin;
using System.Reflection;


namespace xProvDotNet
{
	/// <summary>
	/// Installer class for TORRILIO VSS Provider.
	///
	/// Please do not change any of the internal string values in this code, as they must match the
	/// values found in the .msi installer. Also if you did change the strings, the installers
	/// upgrade strategy will not work well (it will install multiple versions of the same
	/// provider for example).
	///
	/// Registry value used, under the assembly's registry path in LOCAL_MACHINE:
	///"MachinePoolFilePath": The machine pool configuration file.
	///
	/// </summary>
	[RunInstaller(true)]
	public class xProvInstaller : Installer
	{
		/// <summary>
		/// Our provider's COM+ application name
		/// </summary>
		public const string Provider_Name = "xProv";
		/// <summary>
		/// Provider description
		/// </summary>
		public const string ProviderDescription = "xProv HW VSS Provider";
		/// <summary>
		/// Native Provider DLL file name.
		/// </summary>
		public static string ProviderDLL = System.IO.Path.Combine("Native", "xProv.DLL");
		/// <summary>
		/// MachinePool Editor executable. (runs with the provider's installation).
		/// </summary>
		public static string MachinePoolEditorExe = System.IO.Path.Combine(".Net", "MachinePoolEditor.exe");
		// REGARDING NAMES OF STRINGS: 
		// DO NOT CHANGE THE NAMES - CHANGING THEM WILL BREAK INTEROPERABILITY OF THE
		// PROVIDER WITH MSI INSTALLATION STRATEGY.


		/// <summary>
		/// This provider installer class.
		/// </summary>
		public xProvInstaller()
		{
			Debug.WriteLine("xProvInstaller: Constructor()");
			Debug.WriteLine("Starting XprovDotNet part");
		}

		/// <summary>
		/// Writes every installer context parameter to the debug output, so the values passed by
		/// the setup package can be checked when a step fails.
		/// </summary>
		private void DumpInstallContext()
		{
			foreach (string key in Context.Parameters.Keys)
			{
				Debug.WriteLine(string.Format("xProvInstaller: Install   '{0}'-'{1}'",key,Context.Parameters[key]));
			}
		}

		/// <summary>
		/// Custom Commit Installer action. (Called after files are copied to their directories)
		/// </summary>
		/// <param name="savedState">the state holder.</param>
		public override void Commit(IDictionary savedState)
		{
			Debug.WriteLine("xProvInstaller: Commit");
			Debug.WriteLine("Before Commit");
			base.Commit(savedState);

			if (Context != null)
			{
				DumpInstallContext();
				//WARN: This must come from the installation directory. else it will NullReferenceException
				string machinepool = Context.Parameters["machineconfigpath"];
				string targetdir = Context.Parameters["targetdir"];
				// A relative machineconfigpath is taken as relative to targetdir, e.g.
				// "etc\pool.xml" with targetdir "C:\xProv\" becomes "C:\xProv\etc\pool.xml". A
				// rooted path is kept as given.
				if (! Path.IsPathRooted(machinepool))
				{
					machinepool = Path.Combine(targetdir, machinepool);
				}
				//Store the provider configuration path.
				xProvider.MachinePoolConfigFile = machinepool;
				Debug.WriteLine("Before RegAsm");
				// The pool path is stored in the registry before COM registration and the COM+
				// application, so the provider can read it as soon as it is loaded.
				RegAsmSelf();
				Debug.WriteLine("Before InstallProvider");
				InstallProvider(targetdir);
				// Runs after the path is resolved, because the permissions are set on the folder
				// that holds the configuration file, not on the file itself.
				SetMachinePoolPermissions( machinepool);
				// Only the exact string "1" launches the editor. Any other value, or a missing
				// parameter, skips it.
				if( Context.Parameters["launchmachinepooleditor"] == "1" )
				{
					Debug.WriteLine("Launching MachinePoolConfig Editor on:"+xProvider.MachinePoolConfigFile);
					string  pathToMachinePoolEditor = System.IO.Path.Combine(targetdir,MachinePoolEditorExe);
					Process.Start(pathToMachinePoolEditor);
				}
			}
			Debug.WriteLine("xProvInstaller: Commit - Done");
		}

		/// <summary>
		/// Called when the install is rolled back
		/// </summary>
		/// <param name="savedState">the saved state holder</param>
		public override void Rollback(IDictionary savedState)
		{
			Debug.WriteLine("xProvInstaller: Rollback");
			// Rollback runs the same removal as Uninstall, so the removal must cope with a partial
			// install.
			DoUninstall();
			base.Rollback(savedState);
			Debug.WriteLine("xProvInstaller: Rollback - Done");
		}

		public override void Install(IDictionary stateSaver)
		{
			Debug.WriteLine("xProvInstaller: Install");
			DumpInstallContext();
			Debug.Flush(); 
			Debug.WriteLine("Before Install");
			base.Install(stateSaver);
			Debug.WriteLine("xProvInstaller: Install - Done");
		}

		public override void Uninstall(IDictionary savedState)
		{
			Debug.WriteLine("xProvInstaller: Uninstall");
			DoUninstall();
			base.Uninstall(savedState);
			Debug.WriteLine("xProvInstaller: Uninstall - Done");
		}
		/// <summary>
		/// Removes the COM+ App
		/// </summary>
		private void DoUninstall()
		{
			// Order is registry key, then COM+ application, then COM registration. A failure in
			// the first two steps is logged and the next step still runs, so a missing key or
			// application does not stop the removal.
			Debug.WriteLine("xProvInstaller: DoUninstall");
			Debug.WriteLine("xProvInstaller: DeleteSubKey"); 

			
			try
			{
				Registry.LocalMachine.DeleteSubKey(Utils.GetAssemblyRegPath(this.GetType().Assembly)); 
			}
			catch (Exception ex)
			{
				Debug.WriteLine("Unable to delete registry key");
				Debug.WriteLine("Error:" + ex.ToString());
			}
			
			try
			{
				UninstallProvider();
			}
			catch (InstallException ie)
			{
				Debug.WriteLine("Error Uninstalling Provider");
				Debug.WriteLine("Error:"+ie.ToString());
			}
			catch(Exception e)
			{
				Debug.WriteLine("Error:"+e.ToString());
			}
			UnregAsmSelf();
			Debug.WriteLine("xProvInstaller: DoUninstall - Done!");
		}

		/// <summary>
		/// Registers provider as a COM+ app.
		/// </summary>
		/// <param name="targetdir">the directory where the providder </param>
		private  static void RegisterProviderCOMApplication(string targetdir)
		{
			// Builds the COM+ catalog in order: application, its service, the native component,
			// then an Administrators role holding SYSTEM. Each collection is saved before a child
			// collection is read from it by key.
			Debug.WriteLine("xProvInstaller: RegisterProviderCOMApplication");
			ICOMAdminCatalog2 catalog = new COMAdminCatalogClass();
			if (catalog == null)
			{
				Debug.WriteLine("xProvInstaller: Could not Open COM+ Catalog");
				throw new InstallException("Could not Open COM+ Catalog");
			}
			Debug.WriteLine("xProvInstaller: Before GetCollection");
			ICatalogCollection apps = (ICatalogCollection) catalog.GetCollection("Applications");
			if (apps == null)
			{
				Debug.WriteLine("xProvInstaller: Could not enumerate COM+ Applications");
				throw new InstallException("Could not enumerate COM+ Applications");
			}
			Debug.WriteLine("xProvInstaller: Before Populate");
			apps.Populate();
        
			Debug.WriteLine("xProvInstaller: Adding app COM Object");
			ICatalogObject app = (ICatalogObject)apps.Add();//COMAdminCollection Add
			if (app == null)
			{
				Debug.WriteLine("xProvInstaller: Could not create COM+ Application");
				throw new InstallException("Could not create COM+ Application");
			}
			app.set_Value("Name", Provider_Name);
			app.set_Value("Description", ProviderDescription);
			// Access checks are on, with privacy authentication and identify-level impersonation.
			// Callers must be authenticated and in a role, and the component can identify the
			// caller but not act as it.
			app.set_Value("ApplicationAccessChecksEnabled", 1);
			app.set_Value("Authentication",COMAdminAuthenticationLevelOptions.COMAdminAuthenticationPrivacy);
			app.set_Value("AuthenticationCapability",COMAdminAuthenticationCapabilitiesOptions.COMAdminAuthenticationCapabilitiesSecureReference);
			app.set_Value("ImpersonationLevel",(int)COMAdminImpersonationLevelOptions.COMAdminImpersonationIdentify);
			apps.SaveChanges();
			Debug.WriteLine("Created xProv COM+ app!");


			// Registers the application as an automatically started Windows service running as
			// LocalSystem, the account added to the role below.
			catalog.CreateServiceForApplication (Provider_Name,Provider_Name,"SERVICE_AUTO_START","SERVICE_ERROR_NORMAL","",@".\localsystem","",false);
			string pathToComponent = System.IO.Path.Combine(targetdir,ProviderDLL);
			Debug.WriteLine("Created xProv COM+ app service! now trying component at:" + pathToComponent);
			catalog.InstallComponent(Provider_Name, pathToComponent,"","");

			// create COM+ role
			ICatalogCollection roles = (ICatalogCollection)apps.GetCollection("Roles", app.Key);
			if (roles == null)
			{
				throw new InstallException("Could not enumerate COM+ Roles");
			}
			roles.Populate();
			ICatalogObject role = (ICatalogObject)roles.Add();
			if (role == null)
			{
				throw new InstallException("Could not create COM+ Role");
			}
			// SYSTEM is added to this role below, so with access checks enabled the service
			// account passes the role check.
			role.set_Value("Name", "Administrators");
			role.set_Value("Description", "Administrators group");
			roles.SaveChanges();
			Debug.WriteLine("Created xProv COM+ role!");

			// create COM+ user
			ICatalogCollection users = (ICatalogCollection)roles.GetCollection("UsersInRole", role.Key);
			if (users == null)
			{
				throw new InstallException("Could not enumerate COM+ UsersInRole");
			}
			users.Populate();
			ICatalogObject user = (ICatalogObject)users.Add();
			if (user == null)
			{
				throw new InstallException("Could not create COM+ User");
			}
			user.set_Value("User", "SYSTEM");
			Debug.WriteLine("Created xProv COM+ user in role:SYSTEM");
			users.SaveChanges();			
		}

		private static void InstallProvider(string targetdir)
		{
			RegisterProviderCOMApplication(targetdir);
			Debug.WriteLine("Created xProv COM+ component!");
			Debug.WriteLine("Installed xProv COM+ app!");
		}

		private static void UninstallProvider()
		{
			Debug.WriteLine("xProvInstaller: UninstallProvider");
			ICOMAdminCatalog2 catalog = new COMAdminCatalogClass();
			Debug.WriteLine("xProvInstaller: After catalog allocation");
			if (catalog == null)
			{
				Debug.WriteLine("xProvInstaller: Could not open COM+ Catalog");
				throw new InstallException("Could not Open COM+ Catalog");
			}
			Debug.WriteLine("xProvInstaller: Before collection apps allocation");
			ICatalogCollection apps = (ICatalogCollection) catalog.GetCollection("Applications");
			Debug.WriteLine("xProvInstaller: After collection apps allocation");
			if (apps == null)
			{
				Debug.WriteLine("xProvInstaller: Could not enumerate COM+ Applications");
				throw new InstallException("Could not enumerate COM+ Applications");
			}
			Debug.WriteLine("xProvInstaller: before population");
			apps.Populate();
			Debug.WriteLine("xProvInstaller: Removing from COM+");
			// 	Iterate through applications to	looking for Provider
			int count = apps.Count;
			for (int i = 0; i < count; i++)
			{
				ICatalogObject app = (ICatalogObject) apps[i];
				if (app == null)
				{
					throw new InstallException("Could not retrieve COM+ Application Catalog");
				}
				Debug.WriteLine("Found COM+ App:" + (string) app.get_Value("Name"));
        
				if ((string) app.get_Value("Name") == Provider_Name)
				{
					Debug.WriteLine("Found our COM+ APP!. app:" + app.get_Value("Name"));
					// remove Provider from collection
					apps.Remove(i);
					apps.SaveChanges();
					Debug.WriteLine("Removed xProv COM+ app!");
					return;
				}
			}
			Debug.WriteLine("Failed to find  xProv COM+ app:xProv");
			throw new InstallException("Could not find xProv COM+ Application ");
		}

		private void RegAsmSelf()
		{
			Debug.WriteLine("Registering Assembly");
			RegistrationServices rs = new  RegistrationServices();
			// SetCodeBase records the assembly's file path, so COM can load it from the install
			// folder.
			rs.RegisterAssembly(Assembly.GetExecutingAssembly(),AssemblyRegistrationFlags.SetCodeBase);
		}

		private void UnregAsmSelf()
		{			
			Debug.WriteLine("UnRegistering Assembly");
			RegistrationServices rs = new  RegistrationServices();
			rs.UnregisterAssembly(Assembly.GetExecutingAssembly());			
		}


		private static void SetMachinePoolPermissions(string machinePoolConfigPath)
		{
			// The folder above the configuration file loses its inherited rules, then
			// Administrators and SYSTEM get full control that flows to subfolders and files. The
			// current user name is only logged.
			string currUser = System.Security.Principal.WindowsIdentity.GetCurrent (false).Name;
			Debug.WriteLine("SetMachinePoolPermissions(): Setting permissions for user:"+currUser);

			// Set the permissit on MachinePool Directory.
			DirectoryInfo dirInfo =new DirectoryInfo(new DirectoryInfo(machinePoolConfigPath).Parent.FullName);
			
			// Inheritance is cut before the grants are added. Inherited rules are dropped, so what
			// remains is the folder's explicit rules plus the two grants below.
			RemoveInheritablePermissons(dirInfo);
			AddDirectorySecurity(dirInfo,@"Administrators",System.Security.AccessControl.FileSystemRights.FullControl,
				System.Security.AccessControl.InheritanceFlags.ContainerInherit|System.Security.AccessControl.InheritanceFlags.ObjectInherit,
				System.Security.AccessControl.PropagationFlags.None,
				System.Security.AccessControl.AccessControlType.Allow);
			AddDirectorySecurity(dirInfo,@"SYSTEM",System.Security.AccessControl.FileSystemRights.FullControl,
				System.Security.AccessControl.InheritanceFlags.ContainerInherit|System.Security.AccessControl.InheritanceFlags.ObjectInherit,
				System.Security.AccessControl.PropagationFlags.None,
				System.Security.AccessControl.AccessControlType.Allow);
		}

		

		/// <summary>
		/// Reads the current ACL, adds one rule and writes the whole ACL back. Existing explicit
		/// rules stay.
		/// </summary>
		private static void AddDirectorySecurity(DirectoryInfo dir,string Account,System.Security.AccessControl.FileSystemRights Rights,
			System.Security.AccessControl.InheritanceFlags Inheritance,
			System.Security.AccessControl.PropagationFlags Propogation,System.Security.AccessControl.AccessControlType ControlType)
		{
			// Create a new DirectorySecurity instance that will hold the directory's
			// current security settings.
			System.Security.AccessControl.DirectorySecurity dirSec = dir.GetAccessControl( ); 

			// Add a FileSystemAccessRule to the security settings
			dirSec.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(Account, 
				Rights, 
				Inheritance, 
				Propogation,
				ControlType));

			// Set the new security settings for the directory
			// overwriting whatever was there before.
			dir.SetAccessControl(dirSec);
		}

		private static void RemoveDirectorySecurity(DirectoryInfo dir, string Account,System.Security.AccessControl.FileSystemRights Rights, 
			System.Security.AccessControl.AccessControlType ControlType)
		{
			// Create a new DirectorySecurity instance that will hold the directory's
			// current security settings.
			System.Security.AccessControl.DirectorySecurity dirSec = dir.GetAccessControl( ); 
			dirSec.RemoveAccessRule(new System.Security.AccessControl.FileSystemAccessRule(Account, Rights, ControlType));

			// Set the new security settings for the directory
			// overwriting whatever was there before.
			dir.SetAccessControl(dirSec);
		} 

		private static void RemoveInheritablePermissons(DirectoryInfo dir)
		{
			// Create a new DirectorySecurity instance that will hold the directory's
			// current security settings.
			System.Security.AccessControl.DirectorySecurity dirSec = dir.GetAccessControl( ); 
			// true protects the ACL from inheritance. false discards the inherited rules instead
			// of copying them as explicit ones.
			dirSec.SetAccessRuleProtection(true,false);
			// Set the new security settings for the directory
			// overwriting whatever was there before.
			dir.SetAccessControl(dirSec);
		}
	}
} 

using System;
using System.IO;
using System.Diagnostics;
using System.Reflection;
using System.Text;

using log4net;



namespace xProvDotNet
{
	/// <summary>
	/// Utility methods for the provider.
	/// </summary>
	public class Utils
	{
		private static readonly log4net.ILog logger = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

		/// <summary>
		/// For an assemply, Will return information from assemply's CompanyAttribute Attribute, 
		/// AssemblyProductAttribute Attribute,and AssemblyFileVersionAttribute.
		/// </summary>
		/// <param name="assembly">The assembly to get information for</param>
		/// <returns>A Registry key of format: Software\{CompanyName}\{Product}</returns>
		public static string GetAssemblyRegPath(Assembly assembly)
		{
			if (assembly == null)
			{
				// A null assembly is rejected with ArgumentException.
				throw new ArgumentException("GetAssemblyHKLM: null assembly");
			}

			// Only attributes declared on the assembly itself are scanned. Company, Product and
			// file version must all be present, else ArgumentException is thrown.
			object[] Attributes = assembly.GetCustomAttributes(false);
			string Product = null;
			string Company = null;
			string Version = null;
			for (int i = 0; i < Attributes.Length; ++i)
			{
				logger.Debug(string.Format("Scanning assembly attributes: {0} {1}", Attributes[i].GetType().Name, Attributes[i].ToString()));
				AssemblyCompanyAttribute CompanyAttribute = Attributes[i] as AssemblyCompanyAttribute;
				if (CompanyAttribute != null)
				{
					Company = CompanyAttribute.Company;
					continue;
				}

				AssemblyProductAttribute ProductAttribute = Attributes[i] as AssemblyProductAttribute;
				if (ProductAttribute != null)
				{
					Product = ProductAttribute.Product;
					continue;
				}

				AssemblyFileVersionAttribute FileVersion = Attributes[i] as AssemblyFileVersionAttribute;
				if (FileVersion != null)
				{
					Version = FileVersion.Version;
				}
			}
			if (string.IsNullOrEmpty(Product) || string.IsNullOrEmpty(Version) || string.IsNullOrEmpty(Company))
			{
				throw new ArgumentException("Cannot build Company/Product/Version info from assembly " + assembly.FullName);
			}
			// Only Company and Product form the path, e.g. Company "C" and Product "P" give
			// "Software\C\P". The version does not appear in it, so upgrades keep the same key.
			string Path = string.Format(@"Software\{0}\{1}", Company, Product);
			logger.Debug(string.Format("GetAssemblyRegPath for '{0}' returns '{1}'", assembly.FullName, Path));
			return Path;
		}

		/// <summary>
		/// Formats an appropriate internal error message for the task provider, when
		/// receieved an unknown unhandled exception.
		/// </summary>
		/// <param name="ex">The exception.</param>
		/// <returns>A formatted, readale and presentablestring for the provider to log.</returns>
		public static string GenerateUnhandledExceptionErrorMessage(System.Exception ex)
		{
			// Layout: support line, message, separator, full exception text, inner exception if
			// any, then the stack trace.
			StringBuilder sb = new StringBuilder();
			sb.Append("Internal Error, please contact TORRILIO support.\n");
			sb.AppendLine("Error Message:" + ex.Message);
			sb.AppendLine("\n\nError Information:\n");
			sb.AppendLine("--------------------------------");
			sb.Append(ex.ToString());
			if(ex.InnerException != null)
			{
				sb.Append("Inner Exception:");
				sb.Append(ex.InnerException.ToString());
			}
			sb.Append("\nStack Trace:");
			sb.Append(ex.StackTrace);
			return sb.ToString();
	
		}
	} 
}

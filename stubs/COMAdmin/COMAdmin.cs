// Stand-in for the Windows COM+ catalog type library (COMAdmin), which exists only on Windows: the
// members that xProvInstaller calls, over a catalog held in memory for the life of the process.
using System.Collections.Generic;

namespace COMAdmin
{
	public enum COMAdminAuthenticationLevelOptions
	{
		COMAdminAuthenticationPrivacy = 6
	}

	public enum COMAdminAuthenticationCapabilitiesOptions
	{
		COMAdminAuthenticationCapabilitiesSecureReference = 2
	}

	public enum COMAdminImpersonationLevelOptions
	{
		COMAdminImpersonationIdentify = 2
	}

	public interface ICatalogObject
	{
		object Key { get; }
		object get_Value(string propertyName);
		void set_Value(string propertyName, object value);
	}

	public interface ICatalogCollection
	{
		int Count { get; }
		object this[int index] { get; }
		void Populate();
		object Add();
		void Remove(int index);
		void SaveChanges();
		object GetCollection(string collectionName, object objectKey);
	}

	public interface ICOMAdminCatalog2
	{
		object GetCollection(string collectionName);
		void CreateServiceForApplication(string applicationIdOrName, string serviceName, string startType, string errorControl, string dependencies, string runAs, string password, bool runAsNTService);
		void InstallComponent(string applicationIdOrName, string dll, string typeLibrary, string proxyStubDll);
	}

	internal class CatalogObject : ICatalogObject
	{
		private static int nextKey;
		/// <summary>
		/// Keys are "{1}", "{2}" and so on, from one counter shared by the process. In the real
		/// COM+ catalog, an application's Key is its ID, a GUID.
		/// </summary>
		private readonly object key = "{" + (++nextKey) + "}";
		internal readonly Dictionary<string, object> values = new Dictionary<string, object>();
		internal readonly Dictionary<string, CatalogCollection> collections = new Dictionary<string, CatalogCollection>();

		public object Key
		{
			get { return key; }
		}

		public object get_Value(string propertyName)
		{
			object value;
			return values.TryGetValue(propertyName, out value) ? value : null;
		}

		public void set_Value(string propertyName, object value)
		{
			values[propertyName] = value;
		}
	}

	/// <summary>
	/// A collection of the catalog: Populate reads what was saved, SaveChanges writes the edits back.
	/// </summary>
	internal class CatalogCollection : ICatalogCollection
	{
		private readonly List<CatalogObject> saved = new List<CatalogObject>();
		private List<CatalogObject> items = new List<CatalogObject>();

		public int Count
		{
			get { return items.Count; }
		}

		public object this[int index]
		{
			get { return items[index]; }
		}

		public void Populate()
		{
			items = new List<CatalogObject>(saved);
		}

		public object Add()
		{
			CatalogObject item = new CatalogObject();
			items.Add(item);
			return item;
		}

		public void Remove(int index)
		{
			items.RemoveAt(index);
		}

		public void SaveChanges()
		{
			saved.Clear();
			saved.AddRange(items);
		}

		public object GetCollection(string collectionName, object objectKey)
		{
			CatalogObject parent = saved.Find(item => item.Key.Equals(objectKey));
			CatalogCollection collection;
			if (!parent.collections.TryGetValue(collectionName, out collection))
			{
				collection = parent.collections[collectionName] = new CatalogCollection();
			}
			return collection;
		}

		internal CatalogObject Find(string name)
		{
			return saved.Find(item => name.Equals(item.get_Value("Name")));
		}
	}

	public class COMAdminCatalogClass : ICOMAdminCatalog2
	{
		/// <summary>
		/// The catalog is a static dictionary held only in memory and lost when the process ends.
		/// The real COM+ catalog is kept on the machine.
		/// </summary>
		private static readonly Dictionary<string, CatalogCollection> catalog = new Dictionary<string, CatalogCollection>();

		public object GetCollection(string collectionName)
		{
			CatalogCollection collection;
			if (!catalog.TryGetValue(collectionName, out collection))
			{
				collection = catalog[collectionName] = new CatalogCollection();
			}
			return collection;
		}

		public void CreateServiceForApplication(string applicationIdOrName, string serviceName, string startType, string errorControl, string dependencies, string runAs, string password, bool runAsNTService)
		{
			// Only records the service name on the application and ignores the other arguments. No
			// Windows service is created, whereas the real call installs the application as one.
			Application(applicationIdOrName).set_Value("ServiceName", serviceName);
		}

		public void InstallComponent(string applicationIdOrName, string dll, string typeLibrary, string proxyStubDll)
		{
			// Only records the DLL path on the application. No component is registered, and the
			// type library and proxy-stub arguments are ignored.
			Application(applicationIdOrName).set_Value("Component", dll);
		}

		private CatalogObject Application(string name)
		{
			CatalogObject application = ((CatalogCollection)GetCollection("Applications")).Find(name);
			if (application == null)
			{
				throw new System.Runtime.InteropServices.COMException("No COM+ application " + name);
			}
			return application;
		}
	}
}

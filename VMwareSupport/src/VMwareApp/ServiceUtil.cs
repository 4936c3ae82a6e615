using System;
using System.Threading;
using Vim25Api;

namespace VMwareSupport.VMwareApp
{
	/// <summary>
	/// Connects an AppUtil's connection with its stored credential, and reads properties and task
	/// results through it.
	/// </summary>
	public class ServiceUtil
	{
		private const int TaskPollIntervalMilliseconds = 500;
		private AppUtil _ci;

		public void Init(AppUtil ci)
		{
			_ci = ci;
		}

		/// <summary>
		/// A stored host name becomes the host's SDK url; a stored url is used as it is.
		/// </summary>
		public void ClientConnect()
		{
			string url = _ci.getServiceUrl();
			if (!url.StartsWith("http", StringComparison.OrdinalIgnoreCase))
			{
				url = "https://" + url + "/sdk";
			}
			_ci.getConnection().Connect(url, _ci.getUsername(), _ci.getPassword(), _ci.getTimeout());
		}

		public void ClientDisconnect()
		{
			_ci.getConnection().Disconnect();
		}

		/// <summary>
		/// The properties of one managed object, through the given property collector or the
		/// service's own.
		/// </summary>
		public ObjectContent[] GetObjectProperties(ManagedObjectReference collector, ManagedObjectReference mobj, string[] properties)
		{
			SvcConnection connection = _ci.getConnection();
			PropertySpec propertySpec = new PropertySpec();
			propertySpec.type = mobj.type;
			propertySpec.pathSet = properties;
			ObjectSpec objectSpec = new ObjectSpec();
			objectSpec.obj = mobj;
			PropertyFilterSpec spec = new PropertyFilterSpec();
			spec.propSet = new PropertySpec[] { propertySpec };
			spec.objectSet = new ObjectSpec[] { objectSpec };
			return connection._service.RetrieveProperties(collector ?? connection._sic.propertyCollector, new PropertyFilterSpec[] { spec });
		}

		/// <summary>
		/// The value of one property of a managed object.
		/// </summary>
		public object GetDynamicProperty(ManagedObjectReference mor, string propertyName)
		{
			ObjectContent[] contents = GetObjectProperties(null, mor, new string[] { propertyName });
			return contents[0].propSet[0].val;
		}

		/// <summary>
		/// Waits for the task to end: "sucess" when it succeeded, else the task's error message.
		/// </summary>
		public string WaitForTask(ManagedObjectReference taskmor)
		{
			while (true)
			{
				TaskInfoState state = (TaskInfoState)GetDynamicProperty(taskmor, "info.state");
				if (state == TaskInfoState.success)
				{
					return "sucess";
				}
				if (state == TaskInfoState.error)
				{
					return ((LocalizedMethodFault)GetDynamicProperty(taskmor, "info.error")).localizedMessage;
				}
				Thread.Sleep(TaskPollIntervalMilliseconds);
			}
		}
	}
}

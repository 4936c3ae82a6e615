using System;
using Vim25Api;

namespace VMwareSupport.VMwareApp
{
	/// <summary>
	/// Arguments of the ConnectionEventHandler events.
	/// </summary>
	public class ConnectionEventArgs : EventArgs
	{
	}

	/// <summary>
	/// A session with an ESXi server or vCenter: the web service, the service content it reports
	/// and the login.
	/// </summary>
	public class SvcConnection
	{
		public enum ConnectionState
		{
			Connected,
			Disconnected
		}

		public VimService _service;
		public ServiceContent _sic;
		private readonly ManagedObjectReference _svcRef;
		private ConnectionState _state;

		public SvcConnection(string svcRefVal)
		{
			_state = ConnectionState.Disconnected;
			_svcRef = new ManagedObjectReference();
			_svcRef.type = "ServiceInstance";
			_svcRef.Value = svcRefVal;
		}

		public VimService Service
		{
			get { return _service; }
		}

		public ConnectionState State
		{
			get { return _state; }
		}

		/// <summary>
		/// Opens the service at the url and logs in.
		/// </summary>
		public void Connect(string url, string username, string password, int timeout)
		{
			_service = new VimService();
			_service.Url = url;
			_service.Timeout = timeout;
			_sic = _service.RetrieveServiceContent(_svcRef);
			_service.Login(_sic.sessionManager, username, password, null);
			_state = ConnectionState.Connected;
		}

		/// <summary>
		/// Logs out and drops the service.
		/// </summary>
		public void Disconnect()
		{
			if (_service != null)
			{
				_service.Logout(_sic.sessionManager);
				_service = null;
				_sic = null;
			}
			_state = ConnectionState.Disconnected;
		}
	}
}

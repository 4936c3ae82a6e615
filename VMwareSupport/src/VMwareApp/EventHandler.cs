namespace VMwareSupport.VMwareApp
{
	#region Events and Delegates

	//
	// Connection handler and args
	//
	public delegate void ConnectionEventHandler (object sender, ConnectionEventArgs e);

	//
	// ListenerException handler and args
	//
	public delegate void ListenerExceptionHandler (object sender, ListenerExceptionEventArgs eventArgs);

	//
	// PropertyFilterUpdate handler and args
	//
	public delegate void PropertyFilterUpdateHandler (object sender, PropertyFilterUpdateEventArgs eventArgs);

	//
	// UpdateSet handler and args
	//
	public delegate void UpdateSetHandler (object sender, UpdateSetEventArgs eventArgs);
	#endregion
}

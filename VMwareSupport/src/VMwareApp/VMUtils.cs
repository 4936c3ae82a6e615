namespace VMwareSupport.VMwareApp
{
	/// <summary>
	/// Virtual machine helpers over an AppUtil's connection.
	/// </summary>
	public class VMUtils
	{
		public VMUtils(AppUtil ci)
		{
		}
	}
}

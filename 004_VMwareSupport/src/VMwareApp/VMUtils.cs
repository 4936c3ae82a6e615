namespace VMwareSupport.VMwareApp
{
	/// <summary>
	/// Virtual machine helpers over an AppUtil's connection.
	/// </summary>
	public class VMUtils
	{
		private readonly AppUtil _ci;

		public VMUtils(AppUtil ci)
		{
			_ci = ci;
		}
	}
}

namespace Com.IBM.TORRILIO.Leia.Client.XCLI
{
	/// <summary>
	/// The software version of a TORRILIO system, as version_get reports it.
	/// </summary>
	public class TORRILIOVersion
	{
		private readonly string version;

		public TORRILIOVersion(string version)
		{
			this.version = version;
		}

		public override string ToString()
		{
			return version;
		}
	}
}

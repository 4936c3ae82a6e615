namespace Com.IBM.TORRILIO.Leia.Client.XCLI
{
	public interface IXCLITransport
	{
		BaseResponse sendCommand(string raw_xml);
	}

	/// <summary>
	/// OLVM Status
	/// </summary>
	public enum OLVMSTATUS
    {
		proxy = 0,
		migration = 1,
		proxy_ready = 2,
		none = 3,
		owner = 4
	}


    /// <summary>
    /// Identifies a LUN.
    /// 
    /// <para>Public Fields: </para>
    /// <br>machineId : Machine of the LUN.</br>
    /// <br>torrilioSerial : Serial of the LUN.</br>
    /// <br>wwn : WWN of the LUN.</br>
    /// </summary>
    public struct ScsiLunSerial
    {
        public string machineId;
        public int torrilioSerial;
        public string wwn;
    }
   
}

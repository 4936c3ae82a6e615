using System.Collections.Specialized;

namespace Com.IBM.TORRILIO.Leia.Client.XCLI
{
	/// <summary>
	/// An XCLI command of P9Client, sent without user or password.
	/// </summary>
	public class P9Command : BaseCommand
	{
		public P9Command(string command)
			: base(command, null, null)
		{
		}

		public P9Command(string command, StringDictionary commandArgs)
			: base(command, commandArgs, null)
		{
		}
	}
}

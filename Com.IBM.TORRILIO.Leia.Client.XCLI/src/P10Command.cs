/*
 * Builds a BaseCommand whose request also carries the system's user and password as two option
 * elements. They come through the WriteOptions hook, so they are written ahead of the command's
 * own options. The log form adds only the user.
 */
using System.Collections.Specialized;
using System.Xml;

namespace Com.IBM.TORRILIO.Leia.Client.XCLI
{
	/// <summary>
	/// An XCLI command of P10Client, sent with the user and password of the system.
	/// </summary>
	public class P10Command : BaseCommand
	{
		private readonly string username;
		private readonly string password;

		public P10Command(string username, string password, string command)
			: this(username, password, command, null, null)
		{
		}

		public P10Command(string username, string password, string command, StringDictionary commandArgs)
			: this(username, password, command, commandArgs, null)
		{
		}

		public P10Command(string username, string password, string command, StringDictionary commandArgs, StringDictionary options)
			: base(command, commandArgs, options)
		{
			this.username = username;
			this.password = password;
		}

		protected override void WriteOptions(XmlWriter writer)
		{
			WriteElement(writer, "option", "user", username);
			WriteElement(writer, "option", "password", password);
		}

		public override string Repr()
		{
			// The password is left out, so the log line shows who ran the command without its
			// secret.
			return base.Repr() + " user=" + username;
		}
	}
}

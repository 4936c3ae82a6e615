using System.Collections;
using System.Collections.Specialized;
using System.IO;
using System.Text;
using System.Xml;

namespace Com.IBM.TORRILIO.Leia.Client.XCLI
{
	/// <summary>
	/// An XCLI request: one command element with its options and arguments.
	/// </summary>
	public abstract class BaseCommand
	{
		protected readonly string command;
		protected readonly StringDictionary commandArgs;
		protected readonly StringDictionary options;

		protected BaseCommand(string command, StringDictionary commandArgs, StringDictionary options)
		{
			this.command = command;
			this.commandArgs = commandArgs ?? new StringDictionary();
			this.options = options ?? new StringDictionary();
		}

		/// <summary>
		/// The request as sent on the wire.
		/// </summary>
		public string RawXML
		{
			get
			{
				XmlWriterSettings settings = new XmlWriterSettings();
				settings.OmitXmlDeclaration = true;
				StringWriter stringWriter = new StringWriter();
				using (XmlWriter writer = XmlWriter.Create(stringWriter, settings))
				{
					writer.WriteStartElement("command");
					writer.WriteAttributeString("type", command);
					WriteOptions(writer);
					foreach (DictionaryEntry option in options)
					{
						WriteElement(writer, "option", (string)option.Key, (string)option.Value);
					}
					foreach (DictionaryEntry argument in commandArgs)
					{
						WriteElement(writer, "argument", (string)argument.Key, (string)argument.Value);
					}
					writer.WriteEndElement();
				}
				return stringWriter.ToString();
			}
		}

		/// <summary>
		/// Writes the options that the command carries beside its own (such as the credentials).
		/// </summary>
		protected virtual void WriteOptions(XmlWriter writer)
		{
		}

		protected static void WriteElement(XmlWriter writer, string element, string name, string value)
		{
			writer.WriteStartElement(element);
			writer.WriteAttributeString("name", name);
			writer.WriteAttributeString("value", value);
			writer.WriteEndElement();
		}

		/// <summary>
		/// The command as the log shows it, without credentials.
		/// </summary>
		public virtual string Repr()
		{
			StringBuilder repr = new StringBuilder(command);
			foreach (DictionaryEntry argument in commandArgs)
			{
				repr.Append(" " + argument.Key + "=" + argument.Value);
			}
			foreach (DictionaryEntry option in options)
			{
				repr.Append(" " + option.Key + "=" + option.Value);
			}
			return repr.ToString();
		}
	}
}

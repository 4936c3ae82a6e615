// Stand-in for a TORRILIO storage system (not the real system): the state of one system, loaded from
// its XML file, and the XCLI commands computed from it. The file's root element carries serial, name,
// version, machine_type, machine_model, user and password (a system without user has no accounts and
// answers requests without them); its children are the system's entries (ipinterface, olvm, ...), each
// with its fields as attributes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security;
using System.Text;
using System.Xml;

namespace XcliServer
{
    public class CommandFailure : Exception
    {
        public readonly string Code;

        public CommandFailure(string code, string text) : base(text)
        {
            Code = code;
        }
    }

    public partial class StorageSystem
    {
        private readonly XmlElement system;
        private readonly Dictionary<string, Func<Dictionary<string, string>, string>> commands;

        /// <summary>
        /// The lowest version that knows a command; an older system answers UNRECOGNIZED_COMMAND.
        /// </summary>
        private static readonly Dictionary<string, double> sinceVersion = new Dictionary<string, double>
        {
            { "olvm_list", 11.3 },
        };

        public StorageSystem(string file)
        {
            XmlDocument document = new XmlDocument();
            document.Load(file);
            system = document.DocumentElement;
            commands = new Dictionary<string, Func<Dictionary<string, string>, string>>
            {
                { "config_get", ConfigGet },
                { "version_get", args => "<version value=\"" + Escape(Version) + "\"><system_version value=\"" + Escape(Version) + "\"/></version>" },
                { "ipinterface_list", args => List(Entries("ipinterface", args)) },
            };
            AddVolumeCommands();
        }

        private string Version
        {
            get { return system.GetAttribute("version"); }
        }

        private double VersionAsDouble
        {
            get
            {
                string[] parts = Version.Split('.');
                return double.Parse(parts[0] + "." + parts[1], CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// The reply to one request element.
        /// </summary>
        public string Answer(XmlElement request)
        {
            string type = request.GetAttribute("type");
            Dictionary<string, string> options = Values(request, "option");
            Dictionary<string, string> args = Values(request, "argument");
            try
            {
                if (system.HasAttribute("user")
                    && (!options.TryGetValue("user", out string user) || user != system.GetAttribute("user")
                        || !options.TryGetValue("password", out string password) || password != system.GetAttribute("password")))
                {
                    throw new CommandFailure("USER_NOT_AUTHENTICATED", "User or password are incorrect");
                }
                if (!commands.TryGetValue(type, out var command)
                    || (sinceVersion.TryGetValue(type, out double since) && VersionAsDouble < since))
                {
                    throw new CommandFailure("UNRECOGNIZED_COMMAND", "Unrecognized command: " + type);
                }
                string result = command(args);
                return Reply("SUCCESS", "0", "Command completed successfully", result == "" && type.EndsWith("_list") ? null : result);
            }
            catch (CommandFailure failure)
            {
                return Reply(failure.Code, "1", failure.Message, null);
            }
            catch (KeyNotFoundException)
            {
                return Reply("MISSING_PARAMETER", "1", "A required parameter of " + type + " is missing", null);
            }
        }

        private static Dictionary<string, string> Values(XmlElement request, string element)
        {
            Dictionary<string, string> values = new Dictionary<string, string>();
            foreach (XmlElement value in request.SelectNodes(element))
            {
                values[value.GetAttribute("name")] = value.GetAttribute("value");
            }
            return values;
        }

        private static string Reply(string code, string status, string statusText, string result)
        {
            StringBuilder reply = new StringBuilder("<command><administrator><command>");
            reply.Append("<code value=\"" + Escape(code) + "\"/><status value=\"" + status + "\"/><status_str value=\"" + Escape(statusText) + "\"/>");
            if (result != null)
            {
                reply.Append("<return>" + result + "</return>");
            }
            else if (status == "0")
            {
                reply.Append("<empty_table_message value=\"No entries\"/>");
            }
            reply.Append("</command></administrator><aserver status=\"DELIVERY_SUCCESSFUL\"/></command>");
            return reply.ToString();
        }

        private string ConfigGet(Dictionary<string, string> args)
        {
            string[,] config =
            {
                { "machine_serial_number", system.GetAttribute("serial") },
                { "machine_id", system.GetAttribute("serial") },
                { "system_name", system.GetAttribute("name") },
                { "machine_type", system.GetAttribute("machine_type") },
                { "machine_model", system.GetAttribute("machine_model") },
            };
            StringBuilder result = new StringBuilder();
            for (int i = 0; i < config.GetLength(0); i++)
            {
                // 10.1 and later name each value; earlier versions give plain elements.
                result.Append(VersionAsDouble >= 10.1
                    ? "<config><name value=\"" + config[i, 0] + "\"/><value value=\"" + Escape(config[i, 1]) + "\"/></config>"
                    : "<" + config[i, 0] + " value=\"" + Escape(config[i, 1]) + "\"/>");
            }
            return result.ToString();
        }

        /// <summary>
        /// The system's entries of one kind whose fields match every argument that they carry.
        /// </summary>
        private List<XmlElement> Entries(string kind, Dictionary<string, string> filter)
        {
            List<XmlElement> entries = new List<XmlElement>();
            foreach (XmlElement entry in Nodes(kind))
            {
                bool matches = true;
                foreach (KeyValuePair<string, string> field in filter)
                {
                    matches &= !entry.HasAttribute(field.Key) || entry.GetAttribute(field.Key) == field.Value;
                }
                if (matches)
                {
                    entries.Add(entry);
                }
            }
            return entries;
        }

        /// <summary>
        /// The system's entries of one kind, in file order.
        /// </summary>
        private IEnumerable<XmlElement> Nodes(string kind)
        {
            return system.SelectNodes(kind).Cast<XmlElement>();
        }

        /// <summary>
        /// Entries as XCLI lists them: one element each, a child element a field.
        /// </summary>
        private static string List(IEnumerable<XmlElement> entries)
        {
            StringBuilder result = new StringBuilder();
            foreach (XmlElement entry in entries)
            {
                result.Append("<" + entry.Name + ">");
                foreach (XmlAttribute field in entry.Attributes)
                {
                    result.Append("<" + field.Name + " value=\"" + Escape(field.Value) + "\"/>");
                }
                result.Append("</" + entry.Name + ">");
            }
            return result.ToString();
        }

        private static string Escape(string value)
        {
            return SecurityElement.Escape(value ?? "");
        }
    }
}

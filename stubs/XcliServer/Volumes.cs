// Stand-in for a TORRILIO storage system (not the real system): the volume, host and mapping
// commands, over the system file's volume, host, mapping, mirror, ha, xmirror and multisite entries.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;

namespace XcliServer
{
    public partial class StorageSystem
    {
        private const string BadVolume = "VOLUME_BAD_SERIAL";

        private void AddVolumeCommands()
        {
            foreach (XmlElement volume in Nodes("volume"))
            {
                DefaultVolumeFields(volume);
            }
            commands["vol_by_id"] = args => List(new[] { Volume(v => v.GetAttribute("serial") == args["id"]) });
            commands["vol_list"] = VolList;
            commands["vol_list_extended"] = VolListExtended;
            commands["snapshot_create"] = args => List(new[] { CreateSnapshot(Volume(args["vol"]), args) });
            commands["snapshot_duplicate"] = args => List(new[] { CreateSnapshot(Snapshot(args["snapshot"]), args) });
            commands["mirror_create_snapshot"] = args => List(new[] { CreateSnapshot(Master("mirror", args["vol"]), args) });
            commands["ha_create_snapshot"] = args => List(new[] { CreateSnapshot(Master("ha", args["vol"]), args) });
            commands["snapshot_restore"] = SnapshotRestore;
            commands["vol_delete"] = VolDelete;
            commands["vol_rename"] = VolRename;
            commands["vol_unlock"] = args => { Volume(args["vol"]).SetAttribute("locked", "no"); return ""; };
            commands["vol_mapping_list"] = VolMappingList;
            commands["mapping_list"] = MappingList;
            commands["map_vol"] = MapVol;
            commands["unmap_vol"] = UnmapVol;
            commands["host_list"] = args => List(Entries("host", Renamed(args, "host", "name")));
            commands["cluster_list"] = ClusterList;
            commands["mirror_list"] = args => List(Entries("mirror", Renamed(args, "vol", "local_volume_name")));
            commands["ha_list"] = args => List(Entries("ha", Renamed(args, "vol", "local_volume_name")));
            commands["xmirror_list"] = args => List(Entries("xmirror", Renamed(args, "xmirror", "name")));
            commands["multisite_list"] = args => List(Entries("multisite", Renamed(args, "vol", "local_peer_name")));
            commands["olvm_list"] = args => List(Entries("olvm", Renamed(args, "vol", "local_volume_name")));
            sinceVersion["ha_list"] = 12.0;
            sinceVersion["ha_create_snapshot"] = 12.0;
            sinceVersion["xmirror_list"] = 11.5;
            sinceVersion["multisite_list"] = 12.3;
        }

        /// <summary>
        /// The fields a volume listing carries, for those the file leaves out.
        /// </summary>
        private static void DefaultVolumeFields(XmlElement volume)
        {
            foreach (string field in new[] { "snapshot_of", "master_name", "ha:no", "proxy:none", "locked:no", "pool_name", "size_MiB:0" })
            {
                string[] nameAndValue = field.Split(':');
                if (!volume.HasAttribute(nameAndValue[0]))
                {
                    volume.SetAttribute(nameAndValue[0], nameAndValue.Length > 1 ? nameAndValue[1] : "");
                }
            }
        }

        private static Dictionary<string, string> Renamed(Dictionary<string, string> args, string argument, string field)
        {
            Dictionary<string, string> filter = new Dictionary<string, string>();
            if (args.TryGetValue(argument, out string value))
            {
                filter[field] = value;
            }
            return filter;
        }

        private XmlElement Volume(Func<XmlElement, bool> match)
        {
            XmlElement volume = Nodes("volume").FirstOrDefault(match);
            if (volume == null)
            {
                throw new CommandFailure(BadVolume, "Volume does not exist");
            }
            return volume;
        }

        private XmlElement Volume(string name)
        {
            return Volume(v => v.GetAttribute("name") == name);
        }

        private XmlElement Snapshot(string name)
        {
            XmlElement snapshot = Volume(name);
            if (snapshot.GetAttribute("master_name") == "")
            {
                throw new CommandFailure("VOLUME_IS_NOT_SNAPSHOT", "Volume " + name + " is not a snapshot");
            }
            return snapshot;
        }

        /// <summary>
        /// The volume, when it is the operational master of its mirror (or HA) relation.
        /// </summary>
        private XmlElement Master(string relation, string name)
        {
            XmlElement volume = Volume(name);
            XmlElement peer = Entries(relation, new Dictionary<string, string> { { "local_volume_name", name } }).FirstOrDefault();
            if (peer == null || peer.GetAttribute("current_role") != "Master")
            {
                throw new CommandFailure("LOCAL_PEER_IS_NOT_MASTER", "Local peer is not the master");
            }
            return volume;
        }

        private string VolList(Dictionary<string, string> args)
        {
            IEnumerable<XmlElement> volumes = Nodes("volume");
            if (args.ContainsKey("vol"))
            {
                volumes = new[] { Volume(args["vol"]) };
            }
            else if (args.ContainsKey("wwn"))
            {
                volumes = new[] { Volume(v => string.Equals(v.GetAttribute("wwn"), args["wwn"], StringComparison.OrdinalIgnoreCase)) };
            }
            return List(volumes.Select(volume => WithoutProxy(volume, args.ContainsKey("show_proxy"))));
        }

        private static XmlElement WithoutProxy(XmlElement volume, bool showProxy)
        {
            XmlElement listed = (XmlElement)volume.CloneNode(true);
            if (!showProxy)
            {
                listed.RemoveAttribute("proxy");
            }
            return listed;
        }

        private string VolListExtended(Dictionary<string, string> args)
        {
            IEnumerable<XmlElement> volumes = args.ContainsKey("vol") ? new[] { Volume(args["vol"]) } : Nodes("volume");
            return List(volumes.Select(volume =>
            {
                XmlElement exported = system.OwnerDocument.CreateElement("exported_vol");
                exported.SetAttribute("name", volume.GetAttribute("name"));
                exported.SetAttribute("wwn", volume.GetAttribute("wwn"));
                exported.SetAttribute("product_serial_number", LunSerial(int.Parse(volume.GetAttribute("serial"))));
                return exported;
            }));
        }

        /// <summary>
        /// The page 80 serial: the first two characters of the system serial, the rest of it in
        /// hex (5 digits), then the volume serial in hex (4 digits).
        /// </summary>
        private string LunSerial(int volumeSerial)
        {
            string serial = system.GetAttribute("serial");
            return serial.Substring(0, 2) + int.Parse(serial.Substring(2)).ToString("X5") + volumeSerial.ToString("X4");
        }

        /// <summary>
        /// A snapshot of the volume (or a copy of a snapshot), locked, holding the volume's data.
        /// </summary>
        private XmlElement CreateSnapshot(XmlElement source, Dictionary<string, string> args)
        {
            int serial = Nodes("volume").Max(v => int.Parse(v.GetAttribute("serial"))) + 1;
            string name = args.TryGetValue("name", out string given) && given != "" ? given : source.GetAttribute("name") + ".snapshot_" + serial.ToString("D5");
            if (Nodes("volume").Any(v => v.GetAttribute("name") == name))
            {
                throw new CommandFailure("VOLUME_EXISTS", "Volume name already exists");
            }
            bool isSnapshot = source.GetAttribute("master_name") != "";
            XmlElement snapshot = (XmlElement)source.CloneNode(false);
            snapshot.SetAttribute("name", name);
            snapshot.SetAttribute("serial", serial.ToString(CultureInfo.InvariantCulture));
            snapshot.SetAttribute("wwn", "00173800" + serial.ToString("X8"));
            snapshot.SetAttribute("master_name", isSnapshot ? source.GetAttribute("master_name") : source.GetAttribute("name"));
            snapshot.SetAttribute("snapshot_of", isSnapshot ? source.GetAttribute("snapshot_of") : source.GetAttribute("name"));
            snapshot.SetAttribute("locked", "yes");
            snapshot.SetAttribute("ha", "no");
            snapshot.SetAttribute("proxy", "none");
            system.AppendChild(snapshot);
            return snapshot;
        }

        /// <summary>
        /// Copies the snapshot's data back onto its master, or onto another snapshot of the same master.
        /// </summary>
        private string SnapshotRestore(Dictionary<string, string> args)
        {
            XmlElement snapshot = Snapshot(args["snapshot"]);
            XmlElement target = Volume(snapshot.GetAttribute("master_name"));
            if (args.TryGetValue("target_snapshot", out string targetName) && targetName != "")
            {
                target = Snapshot(targetName);
                if (target.GetAttribute("master_name") != snapshot.GetAttribute("master_name"))
                {
                    throw new CommandFailure("TARGET_SNAPSHOT_BAD_MASTER", "Target snapshot is not a snapshot of the same master");
                }
            }
            target.SetAttribute("data", snapshot.GetAttribute("data"));
            return "";
        }

        private string VolDelete(Dictionary<string, string> args)
        {
            XmlElement volume = Volume(args["vol"]);
            if (Nodes("mapping").Any(m => m.GetAttribute("vol") == args["vol"]))
            {
                throw new CommandFailure("VOLUME_HAS_MAPPING", "Volume is mapped");
            }
            system.RemoveChild(volume);
            return "";
        }

        private string VolRename(Dictionary<string, string> args)
        {
            XmlElement volume = Volume(args["vol"]);
            if (Nodes("volume").Any(v => v.GetAttribute("name") == args["new_name"]))
            {
                throw new CommandFailure("VOLUME_EXISTS", "Volume name already exists");
            }
            foreach (XmlElement mapping in Nodes("mapping"))
            {
                if (mapping.GetAttribute("vol") == args["vol"])
                {
                    mapping.SetAttribute("vol", args["new_name"]);
                }
            }
            volume.SetAttribute("name", args["new_name"]);
            return "";
        }

        /// <summary>
        /// The host or cluster that a map or unmap names, which must exist.
        /// </summary>
        private KeyValuePair<string, string> MappingTarget(Dictionary<string, string> args)
        {
            string type = args.ContainsKey("cluster") ? "cluster" : "host";
            string name = args.TryGetValue(type, out string given) ? given : "";
            bool exists = type == "host"
                ? Nodes("host").Any(h => h.GetAttribute("name") == name)
                : name != "" && Nodes("host").Any(h => h.GetAttribute("cluster") == name);
            if (!exists)
            {
                throw new CommandFailure(type == "host" ? "HOST_BAD_NAME" : "CLUSTER_BAD_NAME", "No " + type + " named '" + name + "'");
            }
            return new KeyValuePair<string, string>(type, name);
        }

        private IEnumerable<XmlElement> Mappings(Func<XmlElement, bool> match)
        {
            return Nodes("mapping").Where(match).OrderBy(m => int.Parse(m.GetAttribute("lun")));
        }

        private string VolMappingList(Dictionary<string, string> args)
        {
            Volume(args["vol"]);
            return List(Mappings(m => m.GetAttribute("vol") == args["vol"]).Select(m =>
            {
                XmlElement entry = system.OwnerDocument.CreateElement("vol_mapping");
                string type = m.HasAttribute("cluster") ? "cluster" : "host";
                entry.SetAttribute("type", type);
                entry.SetAttribute("host", m.GetAttribute(type));
                entry.SetAttribute("lun", m.GetAttribute("lun"));
                return entry;
            }));
        }

        private string MappingList(Dictionary<string, string> args)
        {
            KeyValuePair<string, string> target = MappingTarget(args);
            return List(Mappings(m => m.GetAttribute(target.Key) == target.Value).Select(m =>
            {
                XmlElement entry = system.OwnerDocument.CreateElement("mapping");
                entry.SetAttribute("lun", m.GetAttribute("lun"));
                entry.SetAttribute("volume", m.GetAttribute("vol"));
                return entry;
            }));
        }

        private string MapVol(Dictionary<string, string> args)
        {
            Volume(args["vol"]);
            KeyValuePair<string, string> target = MappingTarget(args);
            if (Mappings(m => m.GetAttribute(target.Key) == target.Value).Any(m => m.GetAttribute("lun") == args["lun"] || m.GetAttribute("vol") == args["vol"]))
            {
                throw new CommandFailure("LUN_ALREADY_IN_USE", "The LUN or the volume is already mapped to " + target.Value);
            }
            XmlElement mapping = system.OwnerDocument.CreateElement("mapping");
            mapping.SetAttribute("vol", args["vol"]);
            mapping.SetAttribute(target.Key, target.Value);
            mapping.SetAttribute("lun", args["lun"]);
            system.AppendChild(mapping);
            return "";
        }

        private string UnmapVol(Dictionary<string, string> args)
        {
            Volume(args["vol"]);
            KeyValuePair<string, string> target = MappingTarget(args);
            XmlElement mapping = Mappings(m => m.GetAttribute("vol") == args["vol"] && m.GetAttribute(target.Key) == target.Value).FirstOrDefault();
            if (mapping == null)
            {
                throw new CommandFailure("VOLUME_NOT_MAPPED", "Volume is not mapped to " + target.Value);
            }
            system.RemoveChild(mapping);
            return "";
        }

        private string ClusterList(Dictionary<string, string> args)
        {
            IEnumerable<string> clusters = Nodes("host").Select(h => h.GetAttribute("cluster")).Where(c => c != "").Distinct();
            if (args.ContainsKey("cluster"))
            {
                clusters = clusters.Where(c => c == args["cluster"]);
            }
            return List(clusters.Select(cluster =>
            {
                XmlElement entry = system.OwnerDocument.CreateElement("cluster");
                entry.SetAttribute("name", cluster);
                entry.SetAttribute("hosts", string.Join(",", Nodes("host").Where(h => h.GetAttribute("cluster") == cluster).Select(h => h.GetAttribute("name"))));
                return entry;
            }));
        }
    }
}

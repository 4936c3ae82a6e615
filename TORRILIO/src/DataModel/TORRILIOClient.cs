/*
 * Keeps one process-wide pool of storage system clients, tied to the application's repository
 * file, and offers static operations to add, remove, revalidate and query them by machine serial.
 * Adding or revalidating a system connects or initializes its client and saves the pool to disk.
 * For systems at version 11.3 or later with OLVM targets, it then checks whether each target names
 * a system already in the pool, and sets a ref flag when one does not.
 */
using System;
using System.Collections.Generic;
using System.Net;
using Com.IBM.TORRILIO.Leia.Client.XCLI;
using TORRILIO.Common;

namespace TORRILIO.DataModel
{

    public static class TORRILIOClient
    {
        /// <summary>
        /// Minimum length of the array getIPs returns; missing entries are filled with "N/A".
        /// </summary>
        private const int ASERVER_AMOUNT = 3;
        private static log4net.ILog logger = log4net.LogManager.GetLogger(typeof(TORRILIOApplication));
        private static MachinePool machinePool = null;

        /// <summary>
        /// Runs once before first use: loads the pool from the repository file if it exists,
        /// otherwise creates an empty pool bound to that path so later SaveToFile calls write
        /// there.
        /// </summary>
        static TORRILIOClient()
        {
            if (System.IO.File.Exists(BaseTORRILIOApplication.Repository))
            {
                machinePool = new MachinePool(BaseTORRILIOApplication.Repository);
            }
            else
            {
                machinePool = new MachinePool();
                machinePool.ConfigFile = BaseTORRILIOApplication.Repository;
            }
        }


        public static P10Client AddSystem(string host, string user, string password, bool iscreateMirrorSnapshotsEnabled, bool iscreateHASnapshotsEnabled, ref bool isShowOlvmHint)
        {
            logger.Debug("host: " + host + " user: " + user);

            P10Client client = P10Client.instantiateOverTCP(host, user, password);
            logger.Debug("instantiateOverTCP Complete");
            client.isCreateMirrorSnapshotsEnabled = iscreateMirrorSnapshotsEnabled;
            client.isCreateHASnapshotsEnabled = iscreateHASnapshotsEnabled;
            // The serial is known only after connecting, so the duplicate check follows
            // instantiation; a duplicate throws before anything is added or saved.
            if (machinePool.MachineSerials.Contains(client.MachineSerial))
            {
                throw new XCLIBaseException("System already exists");
            }
            logger.Debug("machinePool.MachineSerials.Contains Complete!");
            machinePool.Add(client);
            logger.Debug("machinePool.Add(client) Complete!");
            // Saving happens before Initialize, so the system stays in the repository even if
            // initialization later throws.
            machinePool.SaveToFile();
            logger.Debug("machinePool.SaveToFile() Complete!");
            if (!client.Initialized)
            {
                client.Initialize();
            }
            if (client.SystemVersionAsDouble >= 11.3 && null != client.OLVM_Targets && client.OLVM_Targets.Count > 0)
            {
                // The flag is set per target and cleared when any pool machine's SystemName
                // matches case-insensitively. The loop stops at the first unmatched target with
                // the flag left true. Example: targets "A" and "B" with pool name "a" clears the
                // flag for A, then B finds no match, so the result is true. When the outer
                // condition fails, the caller's value is left unchanged.
                foreach (string target in client.OLVM_Targets)
                {
                    isShowOlvmHint = true;
                    for (int i = 0; i < machinePool.Machines.Length; i++)
                    {
                        if (!machinePool.Machines[i].Initialized)
                        {
                            // SystemName is read from each pool machine, so this check may
                            // initialize every system in the pool.
                            machinePool.Machines[i].Initialize();
                        }
                        if (target.Equals(machinePool.Machines[i].SystemName, StringComparison.OrdinalIgnoreCase))
                        {
                            isShowOlvmHint = false;
                            break;
                        }
                    }
                    if (isShowOlvmHint) { break; }
                }
            }
            return client;
        }


        public static P10Client AddSystem(string host, string user, string password)
        {
            bool isShowOlvmHint = false;
            // Snapshot options default to off and the hint result is discarded.
            return AddSystem(host, user, password, false, false, ref isShowOlvmHint);
        }

        public static bool RemoveSystem(string systemSerial)
        {
            if (machinePool.Remove(systemSerial))
            {
                // The pool is saved only when something was actually removed.
                machinePool.SaveToFile();
                return true;
            }
            else
            {
                return false;
            }
        }

        public static P10Client reverseCreateMirrorSnapshotsEnable(string systemSerial)
        {
            // A null result from the pool becomes an exception, and nothing is saved.
            P10Client client = machinePool.reverseCreateMirrorSnapshotsEnable(systemSerial);
            if (null != client)
            {
                machinePool.SaveToFile();
                return client;
            }            
            else
            {
                throw new XCLIBaseException("System do NOT exists");
            }
        }
        public static bool GetCreateMirrorSnapshotsStatus(string systemSerial)
        {
            P10Client client = machinePool[systemSerial];
            return client.isCreateMirrorSnapshotsEnabled;
        }

        public static P10Client Revalidate(string systemSerial, ref bool isShowOlvmHint)
        {
            P10Client client = machinePool[systemSerial];
            // Initializes every time; if the serial the system now reports differs from the key it
            // was stored under, the entry is re-keyed by removing and re-adding it.
            client.Initialize();
            if (!(systemSerial.Equals(client.MachineSerial)))
            {
                machinePool.Remove(systemSerial);
                machinePool.Add(client);
                machinePool.SaveToFile();
            }
            if (!client.Initialized)
            {
                client.Initialize();
            }

            if (client.SystemVersionAsDouble >= 11.3 && null != client.OLVM_Targets && client.OLVM_Targets.Count > 0)
            {
                foreach (String target in client.OLVM_Targets)
                {
                    isShowOlvmHint = true;
                    for (int i = 0; i < machinePool.Machines.Length; i++)
                    {
                        if (!machinePool.Machines[i].Initialized)
                        {
                            machinePool.Machines[i].Initialize();
                        }
                        if (target.Equals(machinePool.Machines[i].SystemName, StringComparison.OrdinalIgnoreCase))
                        {
                            isShowOlvmHint = false;
                            break;
                        }
                    }
                    if (isShowOlvmHint) { break; }
                }
            }
            // Saves on every revalidation, whether or not the entry was re-keyed.
            machinePool.SaveToFile();
            return client;
        }

        public static P10Client[] getSystems()
        {
            return machinePool.Machines;
        }

        public static List<string> getSystemsSerials()
        {
            return machinePool.MachineSerials;
        }

        public static string[] getIPs(string systemSerial)
        {
            List<string> result = new List<string>();
            // An unknown serial leaves result empty, so the padding below yields three "N/A".
            P10Client client = machinePool[systemSerial];
            if (null != client)
            {
                foreach (IPEndPoint ip in client.Transport.AServers)
                {
                    result.Add(ip.Address.ToString());
                }
            }

            // Pads only up to three; a client with more AServers returns all of them. Example: one
            // server gives its address followed by two "N/A".
            while (result.Count < ASERVER_AMOUNT)
            {
                result.Add("N/A");
            }

            return result.ToArray();
        }

    }

}

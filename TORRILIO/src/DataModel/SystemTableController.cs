/*
 * Binds a seven-column XSystemsTable grid to the systems that TORRILIOClient knows. The
 * constructor builds the columns, FillTable loads one row per system, and the other methods act on
 * the selected row by passing its "System Serial" cell to TORRILIOClient. Each column title is
 * also the column's Name, so the string keys used with SelectedRowData and Cells must match
 * columnsTitles exactly. Revalidating, toggling snapshots and adding a system show a wait cursor
 * while they run. On an exception they restore the cursor, log the error when error logging is
 * enabled, and show it in an error dialog instead of rethrowing.
 */
using System;
using System.Collections.Generic;
using Com.IBM.TORRILIO.Leia.Client.XCLI;
using TORRILIO.TORRILIOComponents.Tables;
using System.Windows.Forms;
using System.ComponentModel;
using torrilio;
using TORRILIO.TORRILIOComponents.Panels;
using TORRILIO.Dialogs;
using TORRILIO.Common;
using TORRILIO.TORRILIOComponents;

namespace TORRILIO.DataModel
{
    public class SystemTableController
    {
        /// <summary>
        /// Order matters: FillTable and AddSystem pass cell values by position in this order, and
        /// the constructor refers to the seventh column by index 6.
        /// </summary>
        static List<string> columnsTitles = new List<string>() { "System Serial", 
                                                            "System Name", 
                                                            "System Version", 
                                                            "IP/Hostname", 
                                                            "Username", 
                                                            "Mirrored Snapshots", 
                                                            "Hyper-Scale Mobility Target" };
        private XSystemsTable grid;
        /// <summary>
        /// Each title becomes the header and Name of an XColumn that is centred and has no divider.
        /// Only the last column added is made non-resizable. The columns must exist before any row
        /// is added, because rows are filled by position.
        /// </summary>
        public SystemTableController(XSystemsTable grid)
        {
            this.grid = grid;
            XColumn lastCol = null;
            foreach (string title in columnsTitles)
            {
                lastCol = new XColumn(title);
                lastCol.Name = title;
                lastCol.DividerWidth = 0;
                lastCol.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
                grid.Columns.Add(lastCol);
            }
            // Index 6 is "Hyper-Scale Mobility Target". A fill weight of 150, against the default
            // of 100, gives it one and a half times the share of a plain column when columns fill
            // the grid.
            grid.Columns[6].FillWeight = 150;
            if (lastCol != null)
            {
                lastCol.Resizable = DataGridViewTriState.False;
                lastCol.DividerWidth = 0;
            }
        }
        /// <summary>
        /// Appends one row per system returned by TORRILIOClient.getSystems. Existing rows are
        /// kept, so a second call adds every system again. Null serial, name, version or username
        /// fields show "N/A".
        /// </summary>
        public void FillTable()
        {
            P10Client[] clientList = TORRILIOClient.getSystems();
            foreach (P10Client system in clientList)
            {
                string ips;
                string[] result = TORRILIOClient.getIPs(system.MachineSerial);
                string serial;
                if (system.MachineSerial == null) serial = "N/A"; else serial = system.MachineSerial;
                string systemName;
                if (system.SystemName == null) systemName = "N/A"; else systemName = system.SystemName;
                string systemVersion;
                if (system.SystemVersion == null) systemVersion = "N/A"; else systemVersion = system.SystemVersion;
                string Username;
                if (system.Username == null) Username = "N/A"; else Username = system.Username;
                string snapshots;
                if (system.isCreateMirrorSnapshotsEnabled) snapshots = "Enabled"; else snapshots = "Disabled";
                // Only the first entry of the array from getIPs goes into the IP/Hostname column.
                ips = result[0];
                string target = string.Empty;
                // Targets are joined with newlines and the trailing newline is cut, so ["a","b"]
                // becomes "a\nb". Unlike RevalidateSelection and AddSystem, this path does not
                // check the version before listing targets.
                if (system.OLVM_Targets != null && system.OLVM_Targets.Count > 0)
                {
                    foreach (string t in system.OLVM_Targets)
                    {
                        target += t + "\n";
                    }
                    target = target.Substring(0, target.Length - 1);
                }
                else
                {
                    target = "N/A";
                }

                grid.Rows.Add(serial, systemName, systemVersion, ips, Username, snapshots, target);
            }
        }
        /// <summary>
        /// Asks TORRILIOClient for the status of the selected row's serial rather than reading the
        /// grid cell. A row must be selected, and exceptions are not caught here.
        /// </summary>
        public bool GetCreateMirrorSnapshotsStatus()
        {
            Dictionary<string, object> properties = grid.SelectedRowData;
            return TORRILIOClient.GetCreateMirrorSnapshotsStatus(properties["System Serial"].ToString());
        }
        /// <summary>
        /// Re-fetches the selected system by its serial and rewrites its serial, version, name,
        /// snapshot and target cells. The IP/Hostname and Username cells are left unchanged.
        /// isShowOlvmHint goes to TORRILIOClient.Revalidate by reference, so the caller sees any
        /// value assigned there.
        /// </summary>
        public void RevalidateSelection(ref bool isShowOlvmHint)
        {
            Dictionary<string, object> properties = grid.SelectedRowData;
            try
            {
                Cursor.Current = Cursors.WaitCursor;
                P10Client updatedP10Client = TORRILIOClient.Revalidate(properties["System Serial"].ToString(),ref isShowOlvmHint);
                grid.SelectedRows[0].Cells["System Serial"].Value = updatedP10Client.MachineSerial;
                grid.SelectedRows[0].Cells["System Version"].Value = updatedP10Client.SystemVersion;
                grid.SelectedRows[0].Cells["System Name"].Value = updatedP10Client.SystemName;
                grid.SelectedRows[0].Cells["Mirrored Snapshots"].Value = updatedP10Client.isCreateMirrorSnapshotsEnabled ? "Enabled" : "Disabled";
                string target = string.Empty;
                // Targets are listed only when the numeric version is at least 11.3 and the list
                // is not empty. For example, version 11.2, or a null or empty list, shows "N/A".
                if (updatedP10Client.SystemVersionAsDouble >= 11.3 && updatedP10Client.OLVM_Targets != null && updatedP10Client.OLVM_Targets.Count > 0)
                {
                    foreach (string t in updatedP10Client.OLVM_Targets)
                    {
                        target += t + "\n";
                    }
                    target = target.Substring(0, target.Length - 1);
                }
                else
                {
                    target = "N/A";
                }
                grid.SelectedRows[0].Cells["Hyper-Scale Mobility Target"].Value = target;
                Cursor.Current = Cursors.Default;
            }
            catch (Exception ex)
            {
                // The cursor is reset here as well, because an exception skips the reset at the
                // end of the try block and would otherwise leave the wait cursor showing.
                Cursor.Current = Cursors.Default;
                if (TORRILIO.Common.TORRILIOApplication.log.IsErrorEnabled)
                {
                    TORRILIO.Common.TORRILIOApplication.log.Error(ex.Message, ex);
                }
                XDialogs.ShowMessageDialogError(ex);
            }
        }

        /// <summary>
        /// The system is removed from TORRILIOClient first and the grid row only afterwards, so if
        /// the client call throws, the row stays. Errors propagate to the caller.
        /// </summary>
        public void RemoveSelectedSystem()
        {
            Dictionary<string, object> properties = grid.SelectedRowData;
            TORRILIOClient.RemoveSystem(properties["System Serial"].ToString());
            grid.Rows.Remove(grid.SelectedRows[0]);
        }

        /// <summary>
        /// Shows the state that TORRILIOClient returns after inverting the setting, not a value
        /// flipped locally.
        /// </summary>
        public void switchCreateMirrorSnapshots()
        {
            Dictionary<string, object> properties = grid.SelectedRowData;
            try
            {
                Cursor.Current = Cursors.WaitCursor;
                P10Client updatedP10Client = TORRILIOClient.reverseCreateMirrorSnapshotsEnable(properties["System Serial"].ToString());
                grid.SelectedRows[0].Cells["Mirrored Snapshots"].Value = updatedP10Client.isCreateMirrorSnapshotsEnabled ? "Enabled" : "Disabled";
                Cursor.Current = Cursors.Default;
            }
            catch (Exception ex)
            {
                Cursor.Current = Cursors.Default;
                if (TORRILIO.Common.TORRILIOApplication.log.IsErrorEnabled)
                {
                    TORRILIO.Common.TORRILIOApplication.log.Error(ex.Message, ex);
                }
                XDialogs.ShowMessageDialogError(ex);
            }
        }

        /// <summary>
        /// Adds a system from the dialog values, appends its row, keeps any current sort and
        /// selects the new row. Returns true on success. On any exception it shows the error and
        /// returns false, and if the failure happens before Rows.Add, no row is added. res is
        /// passed by reference so that res.isShowOlvmHint can be updated by
        /// TORRILIOClient.AddSystem.
        /// </summary>
        public bool AddSystem(ref AddSystemDialogResult res)
        {
            try
            {
                Cursor.Current = Cursors.WaitCursor;
                P10Client client = TORRILIOClient.AddSystem(res.hostName, res.userName, res.password,res.enableReplicatedSnapshots,false, ref res.isShowOlvmHint);
                string[] result = TORRILIOClient.getIPs(client.MachineSerial);
                string targets = string.Empty;
                if (client.SystemVersionAsDouble >= 11.3 && client.OLVM_Targets != null && client.OLVM_Targets.Count > 0)
                {
                    foreach (string target in client.OLVM_Targets)
                    {
                        targets += target + "\n";
                    }
                    targets = targets.Substring(0, targets.Length - 1);
                }
                else
                {
                    targets = "N/A";
                }

                string snapshots;
                if (client.isCreateMirrorSnapshotsEnabled) snapshots = "Enabled"; else snapshots = "Disabled";

                int rowIndex = grid.Rows.Add(client.MachineSerial, client.SystemName, client.SystemVersion, result[0], client.Username, snapshots, targets);
                // The row object is kept because sorting can move it, and its index is looked up
                // again after the sort.
                DataGridViewRow gridRow = grid.Rows[rowIndex];
                // The grid is re-sorted by its current column and direction so the new row takes
                // its sorted place.
                if (grid.SortedColumn != null)
                    grid.Sort(grid.SortedColumn, grid.SortOrder == SortOrder.Ascending ? ListSortDirection.Ascending : ListSortDirection.Descending);
                rowIndex = grid.Rows.IndexOf(gridRow);
                // Selection is cleared so the new row is the only one selected, which matters to
                // the methods that read SelectedRows[0].
                grid.ClearSelection();
                grid.Rows[rowIndex].Selected = true;
                Cursor.Current = Cursors.Default;
                return true;
            }
            catch (Exception ex)
            {
                Cursor.Current = Cursors.Default;
                if (TORRILIO.Common.TORRILIOApplication.log.IsErrorEnabled)
                {
                    TORRILIO.Common.TORRILIOApplication.log.Error(ex.Message, ex);
                }
                XDialogs.ShowMessageDialogError(ex);
                return false;
            }
        }

    }

}

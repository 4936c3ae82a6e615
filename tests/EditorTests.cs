using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Com.IBM.TORRILIO.Leia.Client.XCLI;
using TORRILIO.Common;
using TORRILIO.DataModel;
using TORRILIO.Dialogs;
using TORRILIO.TORRILIOComponents.Forms;
using TORRILIO.TORRILIOComponents.Tables;
using xProvDotNet;
using Xunit;

namespace TORRILIO.Tests
{
    /// <summary>
    /// Two stand-in systems, and the editor's pool file (named in the registry, as the installer
    /// does) holding the second one.
    /// </summary>
    public sealed class EditorFixture : BaseTORRILIOApplication, IDisposable
    {
        /// <summary>
        /// Field initializers run in order before the constructor body, so both systems exist
        /// before initRepository runs.
        /// </summary>
        private readonly XcliStandIn alpha = new XcliStandIn(XcliStandIn.Data("system1.xml"), "127.0.0.1");
        private readonly XcliStandIn beta = new XcliStandIn(XcliStandIn.Data("system2.xml"), "127.0.0.2");
        /// <summary>
        /// The pool starts with only 1300002, saved with password betapw; 1300001 is added only by
        /// the tests themselves.
        /// </summary>
        public readonly string PoolFile = XcliStandIn.Pool("127.0.0.2", "betapw");

        public EditorFixture()
        {
            xProvider.MachinePoolConfigFile = PoolFile;
            initRepository();
        }

        public void Dispose()
        {
            alpha.Dispose();
            beta.Dispose();
        }
    }

    /// <summary>
    /// The systems table, with a press on a row as the user's mouse gives it.
    /// </summary>
    public class PressableSystemsTable : XSystemsTable
    {
        public PressableSystemsTable() : base("Systems")
        {
        }

        public void Press(string serial)
        {
            // First throws when no row has that serial. The tests read SelectedRows[0] afterwards,
            // so this right-button press on the row must select it.
            int row = Rows.Cast<DataGridViewRow>().First(r => (string)r.Cells["System Serial"].Value == serial).Index;
            OnCellMouseDown(new DataGridViewCellMouseEventArgs(0, row, 1, 1, new MouseEventArgs(MouseButtons.Right, 1, 1, 1, 0)));
        }

        public void DragHeader(int fromX, int toX)
        {
            // Down, move and up all happen at y = 5, in the column header strip, with x giving
            // where the drag starts and ends.
            OnMouseDown(new MouseEventArgs(MouseButtons.Left, 1, fromX, 5, 0));
            OnMouseMove(new MouseEventArgs(MouseButtons.Left, 1, toX, 5, 0));
            OnMouseUp(new MouseEventArgs(MouseButtons.Left, 1, toX, 5, 0));
        }
    }

    public class EditorTests : IClassFixture<EditorFixture>
    {
        private readonly EditorFixture fixture;
        /// <summary>
        /// xUnit builds a new EditorTests for each test, so rows and selection do not carry over,
        /// while the fixture's pool file does.
        /// </summary>
        private readonly PressableSystemsTable table = new PressableSystemsTable();
        private readonly SystemTableController controller;

        public EditorTests(EditorFixture fixture)
        {
            this.fixture = fixture;
            controller = new SystemTableController(table);
            controller.FillTable();
        }

        private object Cell(string column)
        {
            return table.SelectedRows[0].Cells[column].Value;
        }

        [Fact]
        public void StartListsThePoolFileSystems()
        {
            Assert.Equal(fixture.PoolFile, BaseTORRILIOApplication.Repository);
            DataGridViewRow row = Assert.Single(table.Rows.Cast<DataGridViewRow>());
            Assert.Equal("1300002", row.Cells["System Serial"].Value);
            Assert.Equal("127.0.0.2", row.Cells["IP/Hostname"].Value);
            Assert.Equal("admin", row.Cells["Username"].Value);
        }

        [Fact]
        public void NewSystemIsAddedToTableAndFile()
        {
            AddSystemDialogResult result = new AddSystemDialogResult { hostName = "127.0.0.1", userName = "admin", password = "adminpw", enableReplicatedSnapshots = true };
            table.Press("1300002");
            // AddSystem fills isShowOlvmHint in the result it takes by ref.
            Assert.True(controller.AddSystem(ref result));
            try
            {
                // The row menu now acts on the added row, not on the one pressed before.
                Assert.True(controller.GetCreateMirrorSnapshotsStatus());
                Assert.Equal(new object[] { "1300001", "alpha", "12.3.0", "127.0.0.1", "admin", "Enabled", "gamma" },
                    table.SelectedRows[0].Cells.Cast<DataGridViewCell>().Select(cell => cell.Value).ToArray());
                // gamma is no system of the pool, so the OLVM note is due.
                Assert.True(result.isShowOlvmHint);
                MachinePool saved = new MachinePool(fixture.PoolFile);
                Assert.True(saved["1300001"].isCreateMirrorSnapshotsEnabled);
                Assert.Equal("adminpw", saved["1300001"].Password);
                // A second add of the same host is refused with this message.
                Assert.Equal("System already exists", Assert.Throws<XCLIBaseException>(() => TORRILIOClient.AddSystem("127.0.0.1", "admin", "adminpw")).Message);
            }
            finally
            {
                // Removing 1300001 leaves the shared pool file holding only 1300002 for the other
                // tests.
                TORRILIOClient.RemoveSystem("1300001");
            }
        }

        [Fact]
        public void AddIsEnabledOnlyWithEveryField()
        {
            using (AddSystemDialog dialog = new AddSystemDialog(new TORRILIO.TORRILIOComponents.Forms.XGrayOutableForm()))
            {
                Control add = dialog.Controls.Find("Add", true).Single();
                // The button turns on only when all three values are non-empty; clearing either
                // the second or the third turns it off again.
                dialog.setBoxValue("admin", "", "127.0.0.1", true);
                Assert.False(add.Enabled);
                dialog.setBoxValue("admin", "adminpw", "127.0.0.1", true);
                Assert.True(add.Enabled);
                dialog.setBoxValue("admin", "adminpw", "", true);
                Assert.False(add.Enabled);
            }
        }

        [Fact]
        public void ShownFormSizesItsTableAndClosesQuietlyOnExit()
        {
            XGrayOutableForm form = new XGrayOutableForm { Size = new Size(900, 600) };
            form.Controls.Add(table);
            form.Show();
            // Runs the queued layout messages so the table has its final width before the check.
            Application.DoEvents();
            Assert.Equal(form.Width - WidgetSettings.XTAligment.Width, table.Width);
            form.Close();
            // Mono's Application.Exit disposes the closed main form once more.
            form.Dispose();
        }

        [Fact]
        public void HeaderDragsStopAtTheColumnMinimumAndIgnoreThePlaceAfterTheColumns()
        {
            // CanResize is static, so it is set through reflection with a null target, and it is
            // reset in finally so other tests keep the default.
            typeof(XHeaderCell).GetProperty("CanResize").SetValue(null, true);
            try
            {
                // The right edge of the last column is taken as 5 plus all column widths; the
                // first drag starts 20 pixels past it, in empty header space, and must change no
                // width.
                int right = 5 + table.Columns.Cast<DataGridViewColumn>().Sum(column => column.Width);
                table.DragHeader(right + 20, right + 60);
                // Dragging from x = 20 a thousand pixels left tries to shrink the first column far
                // below its floor, so its width must stop at MinimumWidth.
                table.DragHeader(20, -1000);
                Assert.Equal(table.Columns[0].MinimumWidth, table.Columns[0].Width);
            }
            finally
            {
                typeof(XHeaderCell).GetProperty("CanResize").SetValue(null, false);
            }
        }

        [Fact]
        public void WrongPasswordAddsNothing()
        {
            Assert.Throws<XCLICommandExecutionException>(() => TORRILIOClient.AddSystem("127.0.0.1", "admin", "wrong"));
            Assert.Equal(new[] { "1300002" }, new MachinePool(fixture.PoolFile).MachineSerials);
        }

        [Fact]
        public void RevalidateAndMirrorSwitchUpdateTheRow()
        {
            table.Press("1300002");
            bool isShowOlvmHint = false;
            // Revalidating reads the name and version from the live system into the selected row
            // and leaves isShowOlvmHint false for 1300002.
            controller.RevalidateSelection(ref isShowOlvmHint);
            Assert.Equal("beta", Cell("System Name"));
            Assert.Equal("11.2.0", Cell("System Version"));
            Assert.False(isShowOlvmHint);

            // Each call flips the selected row's flag and writes the file; the second call
            // restores Disabled.
            controller.switchCreateMirrorSnapshots();
            Assert.Equal("Enabled", Cell("Mirrored Snapshots"));
            Assert.True(controller.GetCreateMirrorSnapshotsStatus());
            Assert.True(new MachinePool(fixture.PoolFile)["1300002"].isCreateMirrorSnapshotsEnabled);
            controller.switchCreateMirrorSnapshots();
            Assert.Equal("Disabled", Cell("Mirrored Snapshots"));
            Assert.False(new MachinePool(fixture.PoolFile)["1300002"].isCreateMirrorSnapshotsEnabled);
        }

        [Fact]
        public void RemoveTakesTheSystemOutOfTableAndFile()
        {
            TORRILIOClient.AddSystem("127.0.0.1", "admin", "adminpw");
            // The table is cleared and refilled because TORRILIOClient wrote the new system to the
            // file, not to this table.
            table.Rows.Clear();
            controller.FillTable();
            table.Press("1300001");
            controller.RemoveSelectedSystem();
            Assert.Equal(new[] { "1300002" }, table.Rows.Cast<DataGridViewRow>().Select(row => row.Cells["System Serial"].Value));
            Assert.Equal(new[] { "1300002" }, new MachinePool(fixture.PoolFile).MachineSerials);
        }
    }
}

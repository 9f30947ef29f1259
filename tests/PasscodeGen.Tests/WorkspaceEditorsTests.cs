/*
 * Tests the editor windows that work on the main window's workspace (band limits, service
 * settings, CW memory and memory channels), along with file round trips, the close prompt and two
 * layout helpers. Each UI test runs on the shared UI thread via Ui.Run. Editors are opened through
 * the main window's private click handlers and then found in Application.OpenForms by their Owner.
 * Tests that need a radio connect a SimulatedRadio through the main window's port tab and wait for
 * identification before acting. Typed edits go through the grid's editing control, so they follow
 * the same commit path as a user's.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using PasscodeGen.Controls.CustomControls;
using PasscodeGen.Forms.BandSettings;
using PasscodeGen.Forms.CWMemory;
using PasscodeGen.Forms.MemoryCells;
using PasscodeGen.Models;
using PasscodeGen.Services;
using Xunit;

namespace PasscodeGen.Tests
{
    public class WorkspaceEditorsTests
    {
        /// <summary>
        /// Builds all 11 bands with only band 1 filled, taking its low limit from the argument and
        /// a high limit of 2000; band 6 is the only one that cannot be off.
        /// </summary>
        private static WorkspaceDataModel Bands(string band1Low)
        {
            var data = new WorkspaceDataModel();
            for (int band = 1; band <= 11; band++)
                data.BandLimits.Add(new BandSettingsForm.BandData { BandNumber = band, LowLimit = band == 1 ? band1Low : "", HighLimit = band == 1 ? "2000" : "", CanBeOff = band != 6 });
            return data;
        }

        [Fact]
        public void ReloadingBandsIsNotAnEdit()
        {
            Ui.Run(() =>
            {
                // The form starts out showing a band 1 low limit of 1810.
                using (var bands = new BandSettingsForm(null, Bands("1810")))
                {
                    int edits = 0;
                    bands.SettingsChanged += () => edits++;
                    // Replacing the shown bands from a workspace must not count as a user edit.
                    bands.LoadFromWorkspace(Bands("1820"));
                    Assert.Equal(0, edits);

                    var synced = new WorkspaceDataModel();
                    // SyncToWorkspace copies the shown bands into the given model, so the reload
                    // to 1820 must show up there.
                    bands.SyncToWorkspace(synced);
                    Assert.Equal("1820", synced.BandLimits[0].LowLimit);
                }
            });
        }

        /// <summary>Types a value into a grid cell and commits it, as a user does.</summary>
        private static void Type(DataGridView grid, int row, int column, string text)
        {
            // Making the cell current first lets BeginEdit open the editor on that cell.
            grid.CurrentCell = grid.Rows[row].Cells[column];
            // BeginEdit(true) selects the cell's text, and EditingControl is null if editing could
            // not start.
            grid.BeginEdit(true);
            grid.EditingControl.Text = text;
            grid.EndEdit();
        }

        [Fact]
        public void TabFileWithAQuoteInAValueLoadsEverySection()
        {
            // GetTempFileName creates an empty file, which the save then overwrites.
            string file = Path.GetTempFileName();
            try
            {
                var data = Bands("1810");
                // A double quote inside a value must not disturb parsing of the rest of the file.
                data.DeviceInfo.SerialNumber = "SN \"7";
                var files = new WorkspaceFileManager();
                // Called synchronously, with no form involved.
                files.SaveToFileAsync(data, file).GetAwaiter().GetResult();
                var loaded = files.LoadFromFileAsync(file).GetAwaiter().GetResult();
                Assert.Equal("SN \"7", loaded.DeviceInfo.SerialNumber);
                // The band limits must still load alongside the quoted value.
                Assert.Equal("1810", loaded.BandLimits[0].LowLimit);
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void DirtyWorkspaceWithNoFileAsksBeforeClosing()
        {
            Ui.Run(() =>
            {
                using (var form = new Form1())
                using (Ui.AnswerDialogs(open => { if (!(open is Form1)) open.DialogResult = DialogResult.Cancel; }))
                {
                    form.Show();
                    // Replaces the workspace with one that has no file behind it.
                    form.currentWorkspaceData = Bands("1810");
                    Ui.Call(form, "Bands_Click", null, EventArgs.Empty);
                    // Finds the band editor owned by the main window; row 0, column 1 holds band
                    // 1's low limit.
                    Type(Ui.Field<DataGridView>(Application.OpenForms.OfType<BandSettingsForm>().Single(f => f.Owner == form), "bandsGrid"), 0, 1, "1820");

                    // Yes to saving opens Save As; cancelling that keeps the window open.
                    form.Close();
                    // Cancelling Save As must leave the window open and undisposed.
                    Assert.False(form.IsDisposed);
                    Assert.True(form.Visible);
                }
            });
        }

        [Fact]
        public void FirstTimeRadioIsShownInOpenEditors()
        {
            Ui.Run(() =>
            {
                // A serial with a random tail has no stored profile, so the radio is connected for
                // the first time.
                string serial = "UPNEW" + Guid.NewGuid().ToString("N").Substring(0, 6);
                using (var radio = new SimulatedRadio(serial))
                using (var form = new Form1())
                {
                    form.Show();
                    form.currentWorkspaceData = Bands("1810");
                    Ui.Call(form, "Bands_Click", null, EventArgs.Empty);
                    // The band editor is already open before the radio connects.
                    var bands = Application.OpenForms.OfType<BandSettingsForm>().Single(f => f.Owner == form);
                    radio.Connect(form.comPortTab.ComPortManager);
                    Assert.True(Ui.WaitFor(() => form.currentWorkspaceData.DeviceInfo.UpSerialNumber == serial));

                    var shown = new WorkspaceDataModel();
                    bands.SyncToWorkspace(shown);
                    // For a first-time radio, the open editor is expected to show an empty band 1
                    // low limit in place of the 1810 it showed before.
                    Assert.Equal("", shown.BandLimits[0].LowLimit);
                    form.comPortTab.ComPortManager.Disconnect();
                }
            });
        }

        [Fact]
        public void CellsTypedInTheEditorsReachTheWorkspace()
        {
            Ui.Run(() =>
            {
                using (var form = new Form1())
                {
                    form.Show();
                    form.currentWorkspaceData = Bands("1810");
                    Ui.Call(form, "Bands_Click", null, EventArgs.Empty);
                    Ui.Call(form, "ServiceSettingsMenuItem_Click", null, EventArgs.Empty);
                    // Both editors are found as forms owned by the main window.
                    var open = Application.OpenForms.Cast<Form>().Where(f => f.Owner == form).ToList();

                    Type(Ui.Field<DataGridView>(open.OfType<BandSettingsForm>().Single(), "bandsGrid"), 0, 1, "1820");
                    // Row 0, column 3 of the settings grid is expected to feed the device serial
                    // number.
                    Type(Ui.Field<DataGridView>(open.OfType<SettingsDialog>().Single(), "settingsGrid"), 0, 3, "SN-77");

                    Assert.Equal("1820", form.currentWorkspaceData.BandLimits[0].LowLimit);
                    Assert.Equal("SN-77", form.currentWorkspaceData.DeviceInfo.SerialNumber);
                    // An edit in either editor marks the workspace dirty.
                    Assert.True(Ui.Field<bool>(form, "workspaceDirty"));
                }
            });
        }

        [Fact]
        public void SaveWritesTheCwMessagesOfAnOpenCwMemoryWindow()
        {
            string file = Path.GetTempFileName();
            try
            {
                Ui.Run(() =>
                {
                    using (var form = new Form1())
                    {
                        form.Show();
                        for (int i = 1; i <= 4; i++)
                            form.currentWorkspaceData.CWMessages.Add(new CWMemoryForm.CWMemoryData { Name = "CWM" + i });
                        // Opened directly with the main window's workspace rather than through a
                        // menu handler.
                        var cw = new CWMemoryForm(null, form.currentWorkspaceData);
                        cw.Show(form);
                        // Set straight into the cell, without going through the editing control.
                        Ui.Field<DataGridView>(cw, "memoryGrid").Rows[1].Cells[1].Value = "CQ TEST";

                        // Giving the file manager a current path gives File > Save a target.
                        Ui.Field<WorkspaceFileManager>(form, "fileManager").CurrentFilePath = file;
                        Ui.Call(form, "FileSave_Click", null, EventArgs.Empty);
                        // Save must pick up the text still shown in the open CW window, written
                        // with CWM2 and its text separated by a tab.
                        Assert.True(Ui.WaitFor(() => File.ReadAllText(file).Contains("CWM2\tCQ TEST")));
                    }
                });
            }
            finally
            {
                File.Delete(file);
            }
        }

        /// <summary>
        /// Runs body with Memory Channels opened from the main window, once the simulated radio
        /// connected to it is identified.
        /// </summary>
        private static void WithMemoryChannels(Action<Form1, MemoryCellsForm> body)
        {
            Ui.Run(() =>
            {
                using (var radio = new SimulatedRadio())
                using (var form = new Form1())
                {
                    form.Show();
                    radio.Connect(form.comPortTab.ComPortManager);
                    // UPTEST1 is SimulatedRadio's default serial, so the wait ends on
                    // identification.
                    Assert.True(Ui.WaitFor(() => form.currentWorkspaceData.DeviceInfo.UpSerialNumber == "UPTEST1"));
                    Ui.Call(form, "MemoryCells_Click", null, EventArgs.Empty);
                    // The memory window owned by the main window is handed to the body.
                    body(form, Application.OpenForms.OfType<MemoryCellsForm>().Single(f => f.Owner == form));
                    // Disconnects before the form and the simulator are disposed.
                    form.comPortTab.ComPortManager.Disconnect();
                }
            });
        }

        [Fact]
        public void ChannelEditsStillGoOutAfterCwMemoryCloses()
        {
            WithMemoryChannels((form, memory) =>
            {
                // Row 4 is channel 4, which is read back below.
                Ui.Field<DataGridView>(memory, "memoryGrid").Rows[4].Cells["RxFrequency"].Value = "10.136.000";
                // The edit reaches the workspace on a posted message.
                Ui.WaitFor(() => false, 200);
                Ui.Call(memory, "BtnCwMemory_Click", null, EventArgs.Empty);
                // Opens a CW memory window from Memory Channels and closes it again before the
                // write.
                Application.OpenForms.OfType<CWMemoryForm>().Single(f => f.Owner == memory).Close();

                Ui.Call(memory, "BtnWrite_Click", null, EventArgs.Empty);
                var manager = form.comPortTab.ComPortManager;
                // Once the CW window has closed, writing must still send channel 4; the read
                // repeats until the radio returns the expected reply.
                Assert.True(Ui.WaitFor(() => Ui.Await(manager.ReadMemoryChannelAsync(4)) == "MR0004000101360002000020;"));
            });
        }

        [Fact]
        public void WriteCutShortByACloseLeavesTheRestUnsent()
        {
            WithMemoryChannels((form, memory) =>
            {
                var grid = Ui.Field<DataGridView>(memory, "memoryGrid");
                grid.Rows[4].Cells["RxFrequency"].Value = "10.136.000";
                // Two channels are edited, so the cancel can cut the write short between them.
                grid.Rows[5].Cells["RxFrequency"].Value = "7.030.000";
                Ui.WaitFor(() => false, 200);

                // The write is under way when a close cancels it, as the close prompt does.
                Ui.Call(memory, "BtnWrite_Click", null, EventArgs.Empty);
                // Cancels through the form's own token source right after the write starts.
                Ui.Field<System.Threading.CancellationTokenSource>(memory, "cancellationTokenSource").Cancel();
                // The write button is re-enabled once the cancelled write has wound down.
                Assert.True(Ui.WaitFor(() => Ui.Field<Button>(memory, "btnWrite").Enabled));
                var channel5 = Ui.Field<System.Collections.Generic.List<MemoryCellsForm.MemoryCellData>>(memory, "memoryDataList").Single(c => c.Number == "5");
                // Channel 5, edited through row 5, must still count as changed, which shows it was
                // not sent.
                Assert.True((bool)Ui.Call(memory, "HasMemoryCellChanged", channel5));
            });
        }

        [Fact]
        public void CwMemoryShowsFourBlankRowsForAnEmptyWorkspace()
        {
            Ui.Run(() =>
            {
                using (var cw = new CWMemoryForm(null, new WorkspaceDataModel()))
                {
                    var rows = Ui.Field<DataGridView>(cw, "memoryGrid").Rows.Cast<DataGridViewRow>();
                    // An empty workspace still gives rows CWM1 to CWM4, with the names in column
                    // 0.
                    Assert.Equal(new[] { "CWM1", "CWM2", "CWM3", "CWM4" }, rows.Select(r => (string)r.Cells[0].Value));
                    // Each message text is the empty string, not null.
                    Assert.All(rows, r => Assert.Equal("", r.Cells[1].Value));
                }
            });
        }

        [Fact]
        public void CwMemoryOpenedFromMemoryChannelsWritesToTheTerminal()
        {
            WithMemoryChannels((form, memory) =>
            {
                Ui.Call(memory, "BtnCwMemory_Click", null, EventArgs.Empty);
                // Presses Write on a CW window owned by Memory Channels, with nothing edited.
                Ui.Call(Application.OpenForms.OfType<CWMemoryForm>().Single(f => f.Owner == memory), "BtnWrite_Click", null, EventArgs.Empty);
                var terminal = Ui.Field<RichTextBox>(form.comPortTab, "terminalTextBox");
                // The result goes to the port tab's terminal with a count of 0 updated.
                Assert.True(Ui.WaitFor(() => terminal.Text.Contains("CW memories written (0 updated).")));
            });
        }

        [Fact]
        public void ShortPortTabScrollsItsContent()
        {
            Ui.Run(() =>
            {
                using (var window = new Form { ClientSize = new Size(700, 900) })
                {
                    // The port tab alone fills a plain window.
                    var tab = new ComPortTab { Dock = DockStyle.Fill };
                    window.Controls.Add(tab);
                    window.Show();
                    // Made short after it was tall, as a restored window is.
                    window.ClientSize = new Size(700, 300);

                    // After the shrink, the custom vertical scroll bar must appear.
                    var bar = Ui.Field<ModernVScrollBar>(tab, "vScrollBar");
                    Assert.True(bar.Visible);
                    bar.Value = 100;
                    // Setting the bar to 100 moves the inner panel up by 100 pixels.
                    Assert.Equal(-100, Ui.Field<Panel>(tab, "scrollablePanel").Top);
                }
            });
        }

        [Fact]
        public void FormTooLargeForTheScreenIsFittedAndCentred()
        {
            Ui.Run(() =>
            {
                // The form asks for a large size and also sets a large minimum size.
                using (var form = new Form { Size = new Size(5000, 4000), MinimumSize = new Size(4500, 3500) })
                {
                    // The screen under the cursor is the one the helper is expected to fit the
                    // form to.
                    Rectangle area = Screen.FromPoint(Cursor.Position).WorkingArea;
                    ScreenLayoutHelper.ApplyScreenAwareSizeAndPosition(form);
                    Assert.Equal(area.Size, form.Size);
                    // Fitted to the full working area, the form sits at that area's top-left
                    // corner.
                    Assert.Equal(area.Location, form.Location);
                }
            });
        }
    }
}

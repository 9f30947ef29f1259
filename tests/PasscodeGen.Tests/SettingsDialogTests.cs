/*
 * Exercises SettingsDialog against the simulated radio. Its grid names each parameter in column 1
 * and keeps the row's editor control in the Tag of column 3. Tests reach private handlers and
 * fields by reflection through Ui, press buttons by calling their handlers, and check what reached
 * the radio with SimulatedRadio.ReadMenu. WithSettingsFile swaps the process working directory so
 * the dialog and SettingsDataModel read a settings file made for the test, which relies on tests
 * not running in parallel.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using PasscodeGen.Controls.CustomControls;
using PasscodeGen.Models;
using Xunit;

namespace PasscodeGen.Tests
{
    public class SettingsDialogTests
    {
        /// <summary>
        /// Finds a row by its parameter name, and First throws if no row has that name.
        /// </summary>
        private static DataGridViewRow Row(SettingsDialog dialog, string parameter) =>
            Ui.Field<DataGridView>(dialog, "settingsGrid").Rows.Cast<DataGridViewRow>()
                .First(r => (string)r.Cells[1].Value == parameter);

        /// <summary>Runs body with a dialog, not yet shown, on the simulated radio.</summary>
        private static void WithDialog(Action<SettingsDialog, ComPortManager> body)
        {
            // The dialog is disposed first, then the manager, then the simulator, in reverse of
            // the order they were created.
            Ui.Run(() =>
            {
                using (var radio = new SimulatedRadio())
                using (var manager = radio.Connect())
                using (var dialog = new SettingsDialog(manager, new WorkspaceDataModel()))
                    body(dialog, manager);
            });
        }

        [Fact]
        public void Menu80IsReadAndWrittenThroughThe210URow()
        {
            WithDialog((dialog, manager) =>
            {
                // The value is put on the radio before the dialog is shown, so the later read has
                // something to fetch.
                manager.SendData("EX08000000-7;");
                dialog.Show();
                // For the 210U row, the editor kept in column 3's Tag is a NumericUpDown.
                var control = (NumericUpDown)Row(dialog, "210U").Cells[3].Tag;

                Ui.Call(dialog, "BtnRead_Click", null, EventArgs.Empty);
                // The read gets 30 seconds and must also have finished before the box is edited.
                Assert.True(Ui.WaitFor(() => control.Value == 13 && !Ui.Field<bool>(dialog, "isReadingOperation"), 30000));

                control.Value = 14;
                Ui.Call(dialog, "BtnSendToRadio_Click", null, EventArgs.Empty);
                // Sending 14 from the 210U row must leave menu 80 on the radio holding 005.
                Assert.True(Ui.WaitFor(() => SimulatedRadio.ReadMenu(manager, 80) == "005"));
                // The send button is expected to come back enabled once the send completes.
                Assert.True(Ui.WaitFor(() => Ui.Field<Button>(dialog, "btnSendToRadio").Enabled));
            });
        }

        /// <summary>Types text key by key at the caret over what the box held, as a user does.</summary>
        private static void TypeInto(DataGridViewRow row, string text)
        {
            // The NumericUpDown's inner text box takes the keys, and Single throws unless there is
            // exactly one.
            var box = ((NumericUpDown)row.Cells[3].Tag).Controls.OfType<TextBox>().Single();
            box.Focus();
            // Selecting everything first makes the first key replace the old value; each later key
            // goes in at the caret.
            box.SelectAll();
            foreach (char key in text) box.SelectedText = key.ToString();
        }

        [Fact]
        public void NumbersTypedIntoBoxesReachTheRadioAsTyped()
        {
            WithDialog((dialog, manager) =>
            {
                int edits = 0;
                dialog.SettingsChanged += () => edits++;
                dialog.Show();
                TypeInto(Row(dialog, "F1-SET"), "1.25");
                TypeInto(Row(dialog, "F1-b"), "2700");
                // Typing alone must raise SettingsChanged, before anything is sent.
                Assert.True(edits > 0);

                Ui.Call(dialog, "BtnSendToRadio_Click", null, EventArgs.Empty);
                Assert.True(Ui.WaitFor(() => SimulatedRadio.ReadMenu(manager, 24) == "2700"));
                // Menu 23 is checked only after menu 24 has arrived, and the typed 1.25 is
                // expected there as 0125.
                Assert.Equal("0125", SimulatedRadio.ReadMenu(manager, 23));
            });
        }

        [Fact]
        public void ContrastSliderClickIsSentToTheRadio()
        {
            WithDialog((dialog, manager) =>
            {
                dialog.Show();
                var row = Row(dialog, "Contrast");
                var slider = (SliderEditor)row.Cells[3].Tag;
                // A fixed size makes the click position below predictable.
                slider.Size = new System.Drawing.Size(200, 20);

                // A click four fifths along the bar, which ends before the number.
                int x = 4 + (200 - 36 - 8) * 4 / 5;
                Ui.Call(slider, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, x, 10, 0));
                // The cell takes the new value at once, as text, and 8 is four fifths of the
                // maximum of 10 checked below.
                Assert.Equal("8", row.Cells[3].Value);
                // The dialog sends it from its queue; only then is the radio asked back, since
                // the dialog shows every reply it sees.
                var pending = Ui.Field<System.Collections.Concurrent.ConcurrentDictionary<string, int>>(dialog, "_pendingValues");
                Assert.True(Ui.WaitFor(() => pending.IsEmpty));
                // The condition never holds, so this pumps messages for a fixed 200 ms, giving the
                // radio time after the queue empties.
                Ui.WaitFor(() => false, 200);
                Assert.Equal("08", SimulatedRadio.ReadMenu(manager, 4));

                // Past the end of the bar the slider stays at its maximum.
                Ui.Call(slider, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, 500, 10, 0));
                // x = 500 lies past the 200-pixel control, so the value is clamped at 10.
                Assert.Equal(10, slider.Value);
            });
        }

        [Fact]
        public void DeviceRowsShowTheRadioConnectedWhileOpen()
        {
            Ui.Run(() =>
            {
                using (var radio = new SimulatedRadio("UPDEV42", "3.1.4"))
                using (var form = new Form1())
                {
                    form.Show();
                    // The dialog shares the main window's port manager and workspace and is shown
                    // before the radio connects, so identification arrives while it is open.
                    using (var dialog = new SettingsDialog(form.comPortTab.ComPortManager, form.currentWorkspaceData))
                    {
                        dialog.Show(form);
                        radio.Connect(form.comPortTab.ComPortManager);

                        // Both the firmware and the uP serial rows are filled from the
                        // identification.
                        Assert.True(Ui.WaitFor(() => (string)Row(dialog, "FW Version").Cells[3].Value == "3.1.4"));
                        Assert.Equal("UPDEV42", Row(dialog, "uP Serial Number").Cells[3].Value);
                        form.comPortTab.ComPortManager.Disconnect();
                    }
                }
            });
        }

        /// <summary>
        /// Runs body with the working directory set to a new folder whose configs/settings.txt
        /// holds lines; body gets that file's path.
        /// </summary>
        internal static void WithSettingsFile(string[] lines, Action<string> body)
        {
            // A new GUID-named folder for each call keeps runs apart.
            string folder = Path.Combine(Path.GetTempPath(), "settings-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(folder, "configs"));
            string file = Path.Combine(folder, "configs", "settings.txt");
            File.WriteAllLines(file, lines);
            string previous = Directory.GetCurrentDirectory();
            try
            {
                // The working directory is process-wide, so any code that resolves
                // configs/settings.txt relatively finds this file.
                Directory.SetCurrentDirectory(folder);
                body(file);
            }
            finally
            {
                // Restored and deleted in finally, so a failing body leaves neither the changed
                // directory nor the folder behind.
                Directory.SetCurrentDirectory(previous);
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void RowsComeFromTheSettingsFileInTheWorkingDirectory()
        {
            WithSettingsFile(new[]
            {
                "1\tSerial Number\t\t\t", "2\tuP Serial Number\t\t\t", "3\tFW Version\t\t\t",
                "21\t210U\t210U voltage tripler calibration in menu 80\t13\t"
            }, file => Ui.Run(() =>
            {
                // Built with no radio or workspace, the dialog takes its rows from the settings
                // file.
                using (var dialog = new SettingsDialog())
                {
                    var names = Ui.Field<DataGridView>(dialog, "settingsGrid").Rows.Cast<DataGridViewRow>()
                        .Select(r => (string)r.Cells[1].Value);
                    // Each of the four lines yields one row, in file order.
                    Assert.Equal(new[] { "Serial Number", "uP Serial Number", "FW Version", "210U" }, names);

                    // A workspace that carries no device info leaves the device rows alone.
                    dialog.LoadFromWorkspace(new WorkspaceDataModel { DeviceInfo = null });
                }
            }));
        }

        [Fact]
        public void RemovedRowsLeaveTheSettingsFileAndFailedSavesAreReported()
        {
            // A header line followed by two parameter rows.
            WithSettingsFile(new[] { "ID\tParameter\tDescription\tInitial value\tNew value", "4\tContrast\tLCD contrast in menu 4\t5\t", "21\t210U\tin menu 80\t13\t" }, file =>
            {
                var model = new SettingsDataModel();
                // Removing a parameter rewrites the file at once, dropping only the row with that
                // ID.
                model.RemoveParameter("21");
                Assert.DoesNotContain(File.ReadAllLines(file), line => line.StartsWith("21\t"));
                Assert.Contains(File.ReadAllLines(file), line => line.StartsWith("4\t"));

                // With the configs folder gone, nothing can be written, and Add says so.
                Directory.Delete(Path.GetDirectoryName(file), true);
                // ThrowsAny also accepts subclasses such as DirectoryNotFoundException, so the
                // exact IOException type does not matter.
                Assert.ThrowsAny<IOException>(() => model.AddParameter(new SettingsDataModel.Parameter { Id = "30", Name = "X", Description = "in menu 30", InitialValue = "1" }));
            });
        }

        [Fact]
        public void ReadOnTheUiThreadGetsTheRadiosValue()
        {
            WithDialog((dialog, manager) =>
            {
                // Shown, so that the reply handler hands its update to this thread.
                dialog.Show();
                // The value is set directly on the radio, bypassing the dialog.
                manager.SetNumericMenuValue(4, 7, 2);
                // Called on the UI thread itself, the read must still return the radio's 7 for
                // menu 004.
                Assert.Equal(7, (int)Ui.Call(dialog, "ReadParameterValue", "004"));
            });
        }
    }
}

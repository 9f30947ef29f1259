/*
 * Tests how transceiver profiles are stored per uP serial number and how the main window loads,
 * searches and saves them. Each test runs its body on the shared UI thread through Ui.Run and
 * blocks on async store calls with Ui.Await, which pumps messages while it waits. xUnit builds a
 * new instance for each test, so serialA and serialB are fresh every time and no stored profile
 * carries over from one test to the next. Dispose removes both profile files afterwards. Forms the
 * program opens are answered by callbacks handed to Ui.AnswerDialogs.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using PasscodeGen.Forms;
using PasscodeGen.Forms.BandSettings;
using PasscodeGen.Models;
using PasscodeGen.Services;
using Xunit;

namespace PasscodeGen.Tests
{
    public class ProfileStoreTests : IDisposable
    {
        /// <summary>
        /// A random tail of eight hex digits keeps this serial apart from profiles saved by any
        /// other run.
        /// </summary>
        private readonly string serialA = "UPA" + Guid.NewGuid().ToString("N").Substring(0, 8);
        private readonly string serialB = "UPB" + Guid.NewGuid().ToString("N").Substring(0, 8);
        private readonly WorkspaceDatabaseManager store = new WorkspaceDatabaseManager();

        /// <summary>
        /// Builds a workspace holding band 1 only, with the given low limit and a high limit of
        /// 2000, so that loads can be told apart by that low limit.
        /// </summary>
        private static WorkspaceDataModel WorkspaceWithBand1(string low)
        {
            var data = new WorkspaceDataModel();
            data.BandLimits.Add(new BandSettingsForm.BandData { BandNumber = 1, LowLimit = low, HighLimit = "2000", CanBeOff = true });
            return data;
        }

        [Fact]
        public void ProfileIsLoadedIntoTheSameWorkspace()
        {
            Ui.Run(() =>
            {
                Ui.Await(store.SaveTransceiverAsync(serialA, "SN-A", "1.0", "ATU", WorkspaceWithBand1("1820")));
                Assert.True(Ui.Await(store.TransceiverExistsAsync(serialA)));

                var target = new WorkspaceDataModel();
                Assert.True(Ui.Await(store.LoadTransceiverAsync(serialA, target)));
                Assert.Equal("1820", target.BandLimits[0].LowLimit);
                // Only band 1 was saved, yet the loaded workspace is expected to hold all 11
                // bands.
                Assert.Equal(11, target.BandLimits.Count);
                // The target's device info comes from the serial arguments given to
                // SaveTransceiverAsync, not from the workspace that was saved.
                Assert.Equal(serialA, target.DeviceInfo.UpSerialNumber);
                Assert.Equal("SN-A", target.DeviceInfo.SerialNumber);
                // A successful load also points SettingsFilePath at the profile's file, which is
                // named after the uP serial.
                Assert.EndsWith(serialA + ".txt", store.SettingsFilePath);
            });
        }

        [Fact]
        public void MissingProfileLeavesTheWorkspaceAlone()
        {
            Ui.Run(() =>
            {
                var target = WorkspaceWithBand1("1820");
                Assert.False(Ui.Await(store.TransceiverExistsAsync(serialA)));
                // A failed load returns false and must not clear or replace the target's bands, so
                // the single band 1 entry remains.
                Assert.False(Ui.Await(store.LoadTransceiverAsync(serialA, target)));
                Assert.Single(target.BandLimits);
            });
        }

        [Fact]
        public void SearchMatchesEitherNumberIgnoringCase()
        {
            Ui.Run(() =>
            {
                // serialA gets an empty serial number, so a search can only match it through its
                // uP serial.
                Ui.Await(store.SaveTransceiverAsync(serialA, "", "1.0", "", new WorkspaceDataModel()));
                Ui.Await(store.SaveTransceiverAsync(serialB, "Shack-7", "1.0", "", new WorkspaceDataModel()));

                // An empty query returns every stored profile, including any that other runs left
                // behind, hence Contains rather than Equal.
                var all = Ui.Await(store.SearchTransceiversAsync(""));
                Assert.Contains((serialA, ""), all);
                Assert.Contains((serialB, "Shack-7"), all);
                Assert.Equal(new[] { (serialB, "Shack-7") }, Ui.Await(store.SearchTransceiversAsync("SHACK")));
                // Dropping the first two characters and lowering the case turns, for example,
                // UPA3f9c01ab into a3f9c01ab, which checks a partial, case-insensitive match on
                // the uP serial.
                Assert.Equal(new[] { (serialA, "") }, Ui.Await(store.SearchTransceiversAsync(serialA.Substring(2).ToLower())));
            });
        }

        [Fact]
        public void ReconnectingARadioLoadsItsProfile()
        {
            Ui.Run(() =>
            {
                Ui.Await(store.SaveTransceiverAsync(serialA, "SN-A", "1.0", "", WorkspaceWithBand1("1820")));
                using (var form = new Form1())
                {
                    form.Show();
                    var workspace = form.currentWorkspaceData;
                    // Calls the main window's private identification handler directly, as if the
                    // radio had reported serialA with firmware 2.0.
                    Ui.Call(form, "OnTransceiverIdentified", serialA, "2.0");

                    // File > Save then writes the profile back.
                    Assert.True(Ui.WaitFor(() => Ui.Field<WorkspaceFileManager>(form, "fileManager").CurrentFilePath == store.SettingsFilePath));
                    // The profile must be loaded into the workspace object the form already held,
                    // not into a new one.
                    Assert.Same(workspace, form.currentWorkspaceData);
                    Assert.Equal("1820", workspace.BandLimits[0].LowLimit);
                    // The firmware comes from the identification and replaces the 1.0 that was
                    // stored with the profile.
                    Assert.Equal("2.0", workspace.DeviceInfo.FirmwareVersion);
                    // The new firmware version is written back into the profile.
                    Assert.True(Ui.WaitFor(() => File.ReadAllText(store.SettingsFilePath).Contains("FirmwareVersion\t2.0")));
                }
            });
        }

        /// <summary>Answers the Save As dialog as a user would: a file name, then Save.</summary>
        private static IDisposable AnswerSaveAs(string file) => Ui.AnswerDialogs(open =>
        {
            // Ui hands every open form to this callback on each timer tick, so every form except
            // the Save As dialog is ignored.
            if (open.Text != "Save As") return;
            // The file name box is taken as the first combo box with DropDown style, and First
            // throws if there is none.
            open.Controls.OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = file;
            open.Controls.OfType<Button>().First(b => b.Text == "Save").PerformClick();
        });

        [Fact]
        public void OnlySaveAsRecordsAFirstTimeRadio()
        {
            // A unique temp path, so the Save As answer never lands on an existing file.
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".txt");
            Ui.Run(() =>
            {
                using (var form = new Form1())
                using (AnswerSaveAs(file))
                {
                    form.Show();
                    Ui.Call(form, "OnTransceiverIdentified", serialA, "2.0");
                    // Identification is handled asynchronously, so this waits until the workspace
                    // carries the new radio's serial.
                    Assert.True(Ui.WaitFor(() => form.currentWorkspaceData.DeviceInfo.UpSerialNumber == serialA));

                    // Closing an editor saves only a profile that exists.
                    Ui.Await((Task)Ui.Call(form, "SaveCurrentProfileToDbAsync", false));
                    // No profile is stored for serialA, and the save made when an editor closes
                    // must not create one.
                    Assert.False(Ui.Await(store.TransceiverExistsAsync(serialA)));

                    // SaveAsAsync returns true once the file is saved, and it records the
                    // first-time radio in the store.
                    Assert.True(Ui.Await((Task<bool>)Ui.Call(form, "SaveAsAsync")));
                    Assert.True(Ui.Await(store.TransceiverExistsAsync(serialA)));
                }
            });
            // Runs after Ui.Run has returned, off the UI thread.
            File.Delete(file);
        }

        [Fact]
        public void SaveAsFileCarriesTheFirmwareOfAFirstTimeRadio()
        {
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".txt");
            Ui.Run(() =>
            {
                using (var radio = new SimulatedRadio(serialA, "3.1.4"))
                using (var form = new Form1())
                using (AnswerSaveAs(file))
                {
                    form.Show();
                    // The radio answers sn before fw, so it is identified before its version is known.
                    radio.Connect(form.comPortTab.ComPortManager);
                    // Waiting for CachedVersion as well means the firmware has arrived before Save
                    // As writes the file.
                    Assert.True(Ui.WaitFor(() => form.comPortTab.CachedVersion == "3.1.4" && form.currentWorkspaceData.DeviceInfo.UpSerialNumber == serialA));

                    Assert.True(Ui.Await((Task<bool>)Ui.Call(form, "SaveAsAsync")));
                    Assert.Contains("FirmwareVersion\t3.1.4", File.ReadAllText(file));
                    // Disconnects inside the using blocks, before the simulator process is killed.
                    form.comPortTab.ComPortManager.Disconnect();
                }
            });
            File.Delete(file);
        }

        [Fact]
        public void FileOpenLoadsAStoredProfile()
        {
            Ui.Run(() =>
            {
                // Stores a profile for serialB with serial number Shack-7 and a band 1 low limit
                // of 3510.
                Ui.Await(store.SaveTransceiverAsync(serialB, "Shack-7", "1.0", "", WorkspaceWithBand1("3510")));
                // Answers the dialogs as a user would: the database, a profile typed in part.
                using (var form = new Form1())
                using (Ui.AnswerDialogs(open =>
                {
                    if (open is OpenSourceSelectionDialog dialog)
                    {
                        Ui.Field<RadioButton>(dialog, "rbDatabase").Checked = true;
                        // Only part of Shack-7 is typed, in lower case, and the open is expected
                        // to resolve it to serialB.
                        Ui.Field<ComboBox>(dialog, "cmbProfiles").Text = "shack";
                        Ui.Call(dialog, "BtnOk_Click", null, EventArgs.Empty);
                    }
                }))
                {
                    form.Show();
                    // Invokes the File > Open handler, which shows the source dialog answered
                    // above.
                    Ui.Call(form, "FileOpen_Click", null, EventArgs.Empty);

                    Assert.True(Ui.WaitFor(() => form.currentWorkspaceData.DeviceInfo.UpSerialNumber == serialB));
                    Assert.Equal("3510", form.currentWorkspaceData.BandLimits[0].LowLimit);
                    // Opening from the database makes the profile file the current file and puts
                    // the form in file view mode.
                    Assert.Equal(store.SettingsFilePath, Ui.Field<WorkspaceFileManager>(form, "fileManager").CurrentFilePath);
                    Assert.True(Ui.Field<bool>(form, "isFileViewMode"));
                }
            });
        }

        public void Dispose()
        {
            // Profile files live under the test binaries' folder in configs/transceivers.
            // File.Delete does not throw for a missing file in an existing folder.
            string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "configs", "transceivers");
            foreach (string serial in new[] { serialA, serialB })
                File.Delete(Path.Combine(folder, serial + ".txt"));
        }
    }
}

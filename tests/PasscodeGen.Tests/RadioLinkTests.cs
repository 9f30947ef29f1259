/*
 * Drives the program's ComPortManager against the simulated radio and checks that written values
 * come back on reads. Through the main window, it also checks that identification raises
 * TransceiverIdentified with the firmware and records the serial and firmware in the settings
 * file.
 */
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace PasscodeGen.Tests
{
    public class RadioLinkTests
    {
        [Fact]
        public async Task SetsAreReadBackFromTheRadio()
        {
            using (var radio = new SimulatedRadio())
            using (var manager = radio.Connect())
            {
                // Writes 20 to menu 1, then reads it back with the same last argument.
                Assert.True(manager.SetNumericMenuValue(1, 20, 2));
                Assert.Equal(20, manager.ReadNumericMenuValue(1, 2));

                Assert.True(manager.SendData("MW0005000140740002100020;"));
                // The memory write for channel 5 is expected back as a read reply carrying the
                // same digits, with MW replaced by MR.
                Assert.Equal("MR0005000140740002100020;", await manager.ReadMemoryChannelAsync(5));
            }
        }

        [Fact]
        public void BothBandLimitsAreReadInOrder()
        {
            using (var radio = new SimulatedRadio())
            using (var manager = radio.Connect())
            {
                Assert.True(manager.WriteBandLimit(3, true, "OFF"));
                Assert.True(manager.WriteBandLimit(3, false, "5300"));
                // The reply gives the limit written with false first, then the limit written with
                // true.
                Assert.Equal(("5300", "OFF", true), manager.ReadBandLimits(3));
            }
        }

        [Fact]
        public void IdentificationCarriesTheFirmwareAndStoresIt()
        {
            // Runs in a temporary working directory whose settings file holds the three device
            // rows the form writes into.
            SettingsDialogTests.WithSettingsFile(new[] { "1\tSerial Number\t\t\t", "2\tuP Serial Number\t\t\t", "3\tFW Version\t\t\t" }, file => Ui.Run(() =>
            {
                using (var radio = new SimulatedRadio("UPID9", "4.5.6"))
                using (var form = new Form1())
                {
                    string firmware = null;
                    // Subscribes before connecting, so the first identification is not missed.
                    form.comPortTab.TransceiverIdentified += (serial, version) => firmware = version;
                    form.Show();
                    radio.Connect(form.comPortTab.ComPortManager);
                    Assert.True(Ui.WaitFor(() => firmware != null));
                    Assert.Equal("4.5.6", firmware);
                    // Field 3 of each tab-separated row is its initial value: the firmware lands
                    // in the third row and the uP serial in the second.
                    Assert.True(Ui.WaitFor(() => File.ReadAllLines(file)[2].Split('\t')[3] == "4.5.6"));
                    Assert.Equal("UPID9", File.ReadAllLines(file)[1].Split('\t')[3]);
                    form.comPortTab.ComPortManager.Disconnect();
                }
            }));
        }
    }
}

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
                Assert.True(manager.SetNumericMenuValue(1, 20, 2));
                Assert.Equal(20, manager.ReadNumericMenuValue(1, 2));

                Assert.True(manager.SendData("MW0005000140740002100020;"));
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
                Assert.Equal(("5300", "OFF", true), manager.ReadBandLimits(3));
            }
        }
    }
}

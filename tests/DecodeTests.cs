using Xunit;

namespace Pritatro.FleetManagement.Utils.Tests
{
    public class DecodeTests
    {
        [Fact]
        public void DecodesAWholeImage()
        {
            BatteryData data = new T47(new ImageBuilder().Build()).ToBatteryData();

            Assert.False(data.IsError, data.ErrorFieldList);
            Assert.Equal("9966554433221123", data.OriginalSerialNumber);
            Assert.Equal(390, (int)data.DayOfLastCharge);
            // ICA 100 over 0.02 ohm is 2441 mAh, less 5% of the 2319 mAh potential capacity for the
            // first of the 10 days since the last charge and 0.3% for each of the other 9.
            Assert.Equal(2441 - 178, (int)data.CapacityMAH);
        }
    }
}

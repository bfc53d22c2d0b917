using APSCommon.Drivers;
using APSCommon.General;
using APSCommon.Utils;
using Intel.SSR.Services.Gpio;
using PowerDataStructure;
using Xunit;

namespace APSCommon.Tests
{
    [Collection("Device")]
    public class TTK2DriverTests
    {
        private readonly IAPSDriver _driver;

        public TTK2DriverTests()
        {
            _driver = APSDriverFactory.GetTTK2Driver();
            _driver.ConfigureAPS(new APSConfiguration());
        }

        /// <summary>
        /// Puts the board's signal lines on the device's state port (first character = bit 0).
        /// </summary>
        internal static void SetSignals(string pattern)
        {
            var port = GpioPortInterfaceControl.GetThumbKingFtdiDeviceInterface(new GpioPort("d", 3), null);
            port.GPIOClearPins(ushort.MaxValue);
            port.GPIOSetPins((ushort)BitArrayTools.FromString(pattern).ToUint32());
        }

        [Fact]
        public void SystemStateIsReadFromTheSignalLines()
        {
            SetSignals("11111");
            Assert.Equal(SystemState.S0, _driver.GetSystemState());
            SetSignals("00010");
            Assert.Equal(SystemState.S5, _driver.GetSystemState());
        }

        [Theory]
        [InlineData(PowerSource.S0)]
        [InlineData(PowerSource.S0S3)]
        [InlineData(PowerSource.G3S5AC)]
        [InlineData(PowerSource.G3DC)]
        public void PowerSourceReadsBackAsSet(PowerSource source)
        {
            _driver.SetPowerSource(source);
            Assert.Equal(source, _driver.GetPowerSource());
        }
    }
}

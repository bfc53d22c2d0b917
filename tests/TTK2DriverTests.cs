/*
 * Tests the TTK2 driver as the factory's shared instance, setting its input lines through the GPIO
 * port interface and capturing what the button and CMOS actions print to the console. State is
 * read live from the lines, so SetSignals must come before the read it affects. xUnit builds a new
 * class instance per test, so the constructor configures the same factory-held driver again each
 * time with default settings, while values such as the power source set in one test stay on that
 * driver until changed.
 */
using System;
using System.Diagnostics;
using System.IO;
using APSCommon.Drivers;
using APSCommon.General;
using APSCommon.Utils;
using Intel.SSR.Services.Gpio;
using PowerDataStructure;
using Xunit;

namespace APSCommon.Tests
{
    /// <summary>
    /// TTK2 as the factory hands it out, on the device stand-in.
    /// </summary>
    public class TTK2DriverTests
    {
        /// <summary>
        /// The single TTK2 instance the factory hands out, shared with any other test that uses the
        /// factory.
        /// </summary>
        private readonly IAPSDriver _driver;

        public TTK2DriverTests()
        {
            // Applies default settings before every test, since the driver instance outlives each
            // test class instance.
            _driver = APSDriverFactory.GetTTK2Driver();
            _driver.ConfigureAPS(new APSConfiguration());
        }

        /// <summary>
        /// Puts the board's signal lines on the device's state port (first character = bit 0).
        /// </summary>
        private static void SetSignals(string pattern)
        {
            // All 16 pins are cleared before the pattern's bits are set, so lines from an earlier
            // pattern do not stay on.
            var port = GpioPortInterfaceControl.GetThumbKingFtdiDeviceInterface(new GpioPort("d", 3), null);
            port.GPIOClearPins(ushort.MaxValue);
            port.GPIOSetPins((ushort)BitArrayTools.FromString(pattern).ToUint32());
        }

        /// <summary>
        /// Redirects Console.Out to a buffer for the action's duration; the finally block restores
        /// the real console even if the action throws, so one failure does not silence later
        /// output.
        /// </summary>
        private static string CaptureOutput(Action action)
        {
            var output = new StringWriter();
            var standardOutput = Console.Out;
            Console.SetOut(output);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(standardOutput);
            }
            return output.ToString();
        }

        [Fact]
        public void SystemStateIsReadFromTheSignalLines()
        {
            // All lines on decode as S0, and the second pattern as S5, under the default mapping.
            SetSignals("11111");
            Assert.Equal(SystemState.S0, _driver.GetSystemState());
            SetSignals("00010");
            Assert.Equal(SystemState.S5, _driver.GetSystemState());
        }

        [Fact]
        public void LiveStatesAndExtendedSignalsFollowTheLines()
        {
            // The same six-line pattern gives MeOn, no deep sleep and S3, and IsSystemInState
            // compares against that decoded state.
            SetSignals("011110");
            Assert.Equal(MeState.MeOn, _driver.GetMeState());
            Assert.Equal(MeState.MeOn, _driver.GetState<MeState>());
            Assert.Equal(DeepSleepState.NotInDeepSleep, _driver.GetDeepSleepState());
            Assert.True(_driver.IsSystemInState(SystemState.S3));
            Assert.False(_driver.IsSystemInState(SystemState.S0));
            Assert.Equal(SignalState.Off, _driver.GetExtendedSignalState(ExtendedSignals.Inex1));
            // Only eight lines are read, so Inex4 (line 8) lies beyond them.
            Assert.Equal(SignalState.On, _driver.GetExtendedSignalState(ExtendedSignals.Inex4));
        }

        [Theory]
        [InlineData(PowerSource.S0)]
        [InlineData(PowerSource.S0S3)]
        [InlineData(PowerSource.G3S5AC)]
        [InlineData(PowerSource.G3DC)]
        public void PowerSourceReadsBackAsSet(PowerSource source)
        {
            // Each source that TTK2 supports must read back unchanged.
            _driver.SetPowerSource(source);
            Assert.Equal(source, _driver.GetPowerSource());
        }

        [Fact]
        public void ApsOnlyPowerSourceIsRefused()
        {
            // The APS-only ACOnly source is rejected as a bad argument rather than as unsupported.
            Assert.Throws<ArgumentException>(() => _driver.SetPowerSource(PowerSource.ACOnly));
        }

        [Fact]
        public void ButtonsArePressedAndReleased()
        {
            var output = CaptureOutput(() =>
            {
                _driver.PowerButton(50);
                _driver.ResetButton(50);
                _driver.ShortPowerButton();
                _driver.ShortResetButton();
            });
            // Every press prints a push line then a release line; the timed and short calls print
            // the same text, so the expected output is the pair twice.
            var press = "TTK2: push power{0}TTK2: release power{0}TTK2: push reset{0}TTK2: release reset{0}";
            Assert.Equal(string.Format(press + press, Environment.NewLine), output);

            // UnconditionalPowerDown holds the button at least 7000 ms, the default
            // UnconditionalPowerHoldTime the configuration tests expect.
            var stopwatch = Stopwatch.StartNew();
            output = CaptureOutput(() => _driver.UnconditionalPowerDown());
            Assert.True(stopwatch.ElapsedMilliseconds >= 7000);
            Assert.Contains("release power", output);
        }

        [Fact]
        public void ClearCmosHoldsTheJumperAndEndsInS0()
        {
            // Starting from G3S5AC shows the action itself leaves the board in S0; it prints a
            // single line with the total hold time.
            _driver.SetPowerSource(PowerSource.G3S5AC);
            var output = CaptureOutput(() => _driver.ClearCmos(50, 60, 70, 50));
            Assert.Equal("TTK2: clear CMOS, hold 1130 ms" + Environment.NewLine, output);
            Assert.Equal(PowerSource.S0, _driver.GetPowerSource());
        }

        [Fact]
        public void UsbSwitchOutputReadsBackAsSet()
        {
            // Switching to Out2 and back checks that the setter changes the output in both
            // directions.
            _driver.SetActiveUsbSwitchOut(UsbSwitchOut.Out2);
            Assert.Equal(UsbSwitchOut.Out2, _driver.GetActiveUsbSwitchOut());
            _driver.SetActiveUsbSwitchOut(UsbSwitchOut.Out1);
            Assert.Equal(UsbSwitchOut.Out1, _driver.GetActiveUsbSwitchOut());
        }

        [Fact]
        public void TheDeviceIsListedAndLacksApsHardware()
        {
            // Exactly one TTK2 device is listed; a connector query reports disabled, while the
            // APS-only operations throw NotSupportedException.
            Assert.Equal(new[] { "Intel® TTK2" }, _driver.GetConnectedDevices());
            Assert.False(_driver.IsConnectorEnabled(APSConnector.Ex1));
            Assert.Throws<NotSupportedException>(() => _driver.ConnectConnector(APSConnector.Ex1));
            Assert.Throws<NotSupportedException>(() => _driver.GetPowerSource(0u));
            Assert.Throws<NotSupportedException>(() => _driver.SetLeds(0));
            Assert.Throws<NotSupportedException>(() => _driver.ReadPort80());
            Assert.Throws<NotSupportedException>(() => _driver.ReadMddd());
            Assert.Throws<NotSupportedException>(() => _driver.GetKbeDriver());
            Assert.Throws<NotSupportedException>(() => _driver.GetSpiDriver());
        }
    }
}

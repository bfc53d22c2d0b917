/*
 * Checks what APS3Driver decides on its own: relay-word decoding, argument ranges, key and SPI
 * input checks, and the SPI split and clean-up of image files. These checks run before the service
 * is called or even when the service fails. xUnit builds a new class instance for each test, so
 * every test gets its own driver, configured with a default APSConfiguration.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using APSCommon.Drivers;
using APSCommon.General;
using APSCommon.Utils;
using PowerDataStructure;
using Xunit;
using static APSCommonUtils.SpiUtils;

namespace APSCommon.Tests
{
    /// <summary>
    /// What APS3 decides itself, and the checks it makes before it calls the service.
    /// </summary>
    public class APS3DriverTests
    {
        private readonly IAPSDriver _driver;

        public APS3DriverTests()
        {
            _driver = new APS3Driver();
            _driver.ConfigureAPS(new APSConfiguration());
        }

        [Theory]
        [InlineData(0u, PowerSource.AcDc)]
        [InlineData(1u << 22, PowerSource.DCOnly)]
        [InlineData(1u << 23, PowerSource.ACOnly)]
        [InlineData(3u << 22, PowerSource.NoPower)]
        public void PowerSourceIsDecodedFromTheRelayWord(uint relays, PowerSource source)
        {
            // Bits 22 and 23 pick the source: neither set gives AcDc, 22 alone gives DCOnly, 23
            // alone gives ACOnly, and both (3u << 22 = 0xC00000) give NoPower.
            Assert.Equal(source, _driver.GetPowerSource(relays));
        }

        [Fact]
        public void ConnectorIsSetWhenItsOwnRelayBitIs()
        {
            // Pwr is read from bit 21 and Ex19 from bit 0, and Rst ignores bit 21. NumValues is
            // not a real connector, so it throws NotSupportedException.
            Assert.True(_driver.IsConnectorSet(APSConnector.Pwr, 1u << 21));
            Assert.False(_driver.IsConnectorSet(APSConnector.Rst, 1u << 21));
            Assert.True(_driver.IsConnectorSet(APSConnector.Ex19, 1u));
            Assert.Throws<NotSupportedException>(() => _driver.IsConnectorSet(APSConnector.NumValues, 0u));
        }

        [Fact]
        public void ConnectorPresenceNeedsTheDeviceVersion()
        {
            // ConfigureAPS alone does not give the device version, so this throws the base
            // Exception type, which Assert.Throws requires exactly.
            var exception = Assert.Throws<Exception>(() => _driver.IsConnectorEnabled(APSConnector.Ex12));
            Assert.StartsWith("device version not initialized", exception.Message);
        }

        [Fact]
        public void DelaysOutOfRangeAreRefusedBeforeTheService()
        {
            // Each of these calls has at least one value outside the accepted range, and each
            // fails with APSException before any command is sent.
            Assert.Throws<APSException>(() => _driver.PowerButton(49));
            Assert.Throws<APSException>(() => _driver.ResetButton(360001));
            Assert.Throws<APSException>(() => _driver.ClearCmos(50, 50, 50, 10));
        }

        [Fact]
        public void LedDataAboveTenBitsIsRefused()
        {
            // 0x400 is bit 10, the first bit beyond the ten LED bits 0 to 9.
            Assert.Throws<ArgumentException>(() => _driver.SetLeds(0x400));
        }

        [Fact]
        public void AnUnconfiguredDeviceIsNotInitialized()
        {
            // No ConfigureAPS call comes first, so initialization reports false instead of
            // throwing.
            Assert.False(new APS3Driver().InitializeComponent("device"));
        }

        [Fact]
        public void KeyboardEmulatorRefusesUnsupportedKeysBeforeSending()
        {
            var kbe = _driver.GetKbeDriver();
            // Unsupported keys fail with NotSupportedException whether they are tapped, held, part
            // of a combination or queried. A supported key such as A gives false with no device
            // attached.
            Assert.Throws<NotSupportedException>(() => kbe.TapKey(Keys.LButton, 0));
            Assert.Throws<NotSupportedException>(() => kbe.HoldKey(Keys.Help));
            Assert.Throws<NotSupportedException>(() => kbe.PressKeyCombination(new[] { Keys.A, Keys.VolumeDown }));
            Assert.Throws<NotSupportedException>(() => kbe.IsPressed(Keys.Zoom));
            Assert.False(kbe.IsPressed(Keys.A));
        }

        [Fact]
        public void SpiRefusesMissingFilesAndWholeChipReads()
        {
            var spi = _driver.GetSpiDriver();
            var existing = typeof(APS3DriverTests).Assembly.Location;
            // A missing image file, whole-chip Verify and Batch, a Dump with no file, and a
            // whole-chip WriteReadBytes are all refused before any command reaches the service.
            Assert.Throws<ArgumentException>(() => spi.Burn(FlashChip.Chip1, "no such image.bin"));
            Assert.Throws<ArgumentException>(() => spi.Verify(FlashChip.allChips));
            Assert.Throws<ArgumentException>(() => spi.Batch(FlashChip.allChips, existing, existing, existing));
            Assert.Throws<ArgumentException>(() => spi.Dump(FlashChip.Chip2));
            Assert.Throws<Exception>(() => spi.WriteReadBytes(new byte[1], new byte[1], FlashChip.allChips));
        }

        [Fact]
        public void SpiSplitsABareImageNameBesideItAndCleansUpWhenAChipFails()
        {
            var spi = _driver.GetSpiDriver();
            // A new temporary folder becomes the current directory so that the bare name
            // "image.bin" resolves there. The finally block restores the directory and deletes the
            // folder even when an assertion fails.
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            var current = Directory.GetCurrentDirectory();
            Directory.CreateDirectory(folder);
            Directory.SetCurrentDirectory(folder);
            try
            {
                File.WriteAllBytes("image.bin", new byte[4]);
                // The first chip command fails at the service.
                Assert.ThrowsAny<Exception>(() => spi.Burn(FlashChip.allChips, "image.bin"));
                // Only the original image remains, so the split parts made for the failed burn
                // were deleted.
                Assert.Equal(new[] { "image.bin" }, Directory.GetFiles(folder).Select(Path.GetFileName));
                // A folder where the second part goes makes the split fail, and the image is closed.
                Directory.CreateDirectory("imagetemp1.bin");
                var exception = Assert.Throws<Exception>(() => spi.Verify(FlashChip.allChips, "image.bin"));
                Assert.Equal("Faild in split files", exception.Message);
                // Rewriting the image succeeds only if the driver no longer holds the file open.
                File.WriteAllBytes("image.bin", new byte[4]);
            }
            finally
            {
                Directory.SetCurrentDirectory(current);
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void SpiProgressComesFromTheServiceCallback()
        {
            var spi = _driver.GetSpiDriver();
            var reported = -1;
            ProcessPercentageDelegate handler = percentage => reported = percentage;
            spi.ReportProcessPercentage += handler;
            // A separate ServiceConnectionMngr instance reaches the SPI driver's handler, so the
            // progress event is shared across instances. After the handler is removed, 7 never
            // arrives and reported stays 42.
            new ServiceConnectionMngr().UpdateProgress_D(42);
            spi.ReportProcessPercentage -= handler;
            new ServiceConnectionMngr().UpdateProgress_D(7);
            Assert.Equal(42, reported);
        }

        [Fact]
        public void FpgaUpdateNeedsAFile()
        {
            // An empty file name is refused with ArgumentException before any device access.
            Assert.Throws<ArgumentException>(() => JTAGDriver.UpdateFpgaVersion("device", ""));
        }

        [Fact]
        public void AnAbsentDriverIsNotReported()
        {
            // A driver name that is not installed gives an empty string, not null or an exception.
            Assert.Equal(string.Empty, VerificationUtils.DriverStatus("No such driver"));
        }
    }
}

/*
 * Runs the same checks against freshly built APS3 and TTK2 drivers, each configured with a default
 * APSConfiguration, so the shared rules hold for both: decoding states from a signal pattern,
 * reading extended inputs, switching inputs on and off, the configuration parameter list and which
 * mapping file is required. Patterns are given as strings turned into bit arrays, the first
 * character being bit 0.
 */
using System;
using System.Collections.Generic;
using APSCommon.Drivers;
using APSCommon.General;
using APSCommon.Utils;
using PowerDataStructure;
using Xunit;

namespace APSCommon.Tests
{
    /// <summary>
    /// The rules both drivers follow on signal arrays, extended inputs and configuration.
    /// </summary>
    public class DriverRulesTests
    {
        /// <summary>
        /// Builds a new driver rather than taking the factory's shared one, so settings changed in
        /// one test do not carry into another.
        /// </summary>
        private static IAPSDriver CreateConfigured(APSVersion version)
        {
            IAPSDriver driver = version == APSVersion.APS3 ? (IAPSDriver)new APS3Driver() : new TTK2Driver();
            driver.ConfigureAPS(new APSConfiguration());
            return driver;
        }

        [Theory]
        [InlineData(APSVersion.APS3, "11111", SystemState.S0, MeState.MeOn, DeepSleepState.NotInDeepSleep)]
        [InlineData(APSVersion.TTK2, "01100", SystemState.S3, MeState.MeOff, DeepSleepState.DS3)]
        [InlineData(APSVersion.APS3, "00101", SystemState.S4, MeState.MeOn, DeepSleepState.DS4)]
        [InlineData(APSVersion.TTK2, "00000", SystemState.S5, MeState.MeOff, DeepSleepState.DS5)]
        public void StatesAreDecodedFromSignals(APSVersion version, string pattern, SystemState systemState,
            MeState meState, DeepSleepState deepSleepState)
        {
            var driver = CreateConfigured(version);
            var signals = BitArrayTools.FromString(pattern);
            Assert.Equal(systemState, driver.GetSystemState(signals));
            // The generic GetState<SystemState> must agree with the dedicated GetSystemState.
            Assert.Equal(systemState, driver.GetState<SystemState>(signals));
            Assert.Equal(meState, driver.GetMeState(signals));
            Assert.Equal(deepSleepState, driver.GetDeepSleepState(signals));
            // IsSystemInDeepSleep is true exactly when the deep sleep state is anything other than
            // NotInDeepSleep.
            Assert.Equal(deepSleepState != DeepSleepState.NotInDeepSleep, driver.IsSystemInDeepSleep(signals));
        }

        [Theory]
        [InlineData(APSVersion.APS3)]
        [InlineData(APSVersion.TTK2)]
        public void UnmappedSignalsGiveNoState(APSVersion version)
        {
            var driver = CreateConfigured(version);
            // A three-line pattern matches no mapping entry: the state lookup throws
            // ArgumentException, while the deep sleep check returns false instead of throwing.
            var signals = BitArrayTools.FromString("101");
            Assert.Throws<ArgumentException>(() => driver.GetSystemState(signals));
            Assert.False(driver.IsSystemInDeepSleep(signals));
        }

        [Theory]
        [InlineData(APSVersion.APS3)]
        [InlineData(APSVersion.TTK2)]
        public void ExtendedSignalsReadTheirLineAndOnBeyondTheArray(APSVersion version)
        {
            var driver = CreateConfigured(version);
            // The only set bit is index 5, read by Inex1 as On; Inex2 reads a clear line, and
            // Inex5 falls past the nine bits yet is reported On.
            var signals = BitArrayTools.FromString("000001000");
            Assert.Equal(SignalState.On, driver.GetExtendedSignalState(signals, ExtendedSignals.Inex1));
            Assert.Equal(SignalState.Off, driver.GetExtendedSignalState(signals, ExtendedSignals.Inex2));
            Assert.Equal(SignalState.On, driver.GetExtendedSignalState(signals, ExtendedSignals.Inex5));
        }

        [Theory]
        [InlineData(APSVersion.APS3)]
        [InlineData(APSVersion.TTK2)]
        public void ExtendedInputsStartEnabledAndUnknownOnesAreDisabled(APSVersion version)
        {
            var driver = CreateConfigured(version);
            // Inputs start enabled, a disable is remembered per input, and a value outside the
            // enum reports Disable rather than throwing.
            Assert.Equal(EnablementStatus.Enable, driver.GetExtendedInputEnablementStatus(ExtendedSignals.Inex5));
            driver.SetExtendedInputEnablementStatus(ExtendedSignals.Inex3, EnablementStatus.Disable);
            Assert.Equal(EnablementStatus.Disable, driver.GetExtendedInputEnablementStatus(ExtendedSignals.Inex3));
            Assert.Equal(EnablementStatus.Disable, driver.GetExtendedInputEnablementStatus((ExtendedSignals)42));
        }

        [Theory]
        [InlineData(APSVersion.APS3)]
        [InlineData(APSVersion.TTK2)]
        public void ConfigurationParametersAreReplacedOnlyByValidOnes(APSVersion version)
        {
            var driver = CreateConfigured(version);
            // A freshly configured driver exposes exactly one parameter, PlatformType.
            Assert.Equal("PlatformType", Assert.Single(driver.GetConfigurationParameters()).ParameterName);

            var parameters = new List<APSConfiguration.Parameter> { new APSConfiguration.Parameter("ShortPowerHoldTime", typeof(int), 700) };
            driver.SetConfigurationParameters(parameters);
            // Assert.Same shows the driver keeps the caller's list object itself, so later changes
            // to that list are seen through the driver.
            Assert.Same(parameters, driver.GetConfigurationParameters());

            var unknown = new List<APSConfiguration.Parameter> { new APSConfiguration.Parameter("NoSuchSetting", typeof(int), 1) };
            // A parameter name the configuration does not know is refused with a plain Exception.
            Assert.Throws<Exception>(() => driver.SetConfigurationParameters(unknown));
        }

        [Theory]
        [InlineData(APSVersion.APS3)]
        [InlineData(APSVersion.TTK2)]
        public void BothDriversUseTheApsMappingFile(APSVersion version)
        {
            // Even TTK2 asks for exactly one file, the APS3 mapping for the default Me9 platform.
            var fileName = Assert.Single(CreateConfigured(version).GetRequiredSignalMappingFilesFullNames(new APSConfiguration()));
            Assert.EndsWith("Me9 Desktop APS3.xml", fileName);
        }
    }
}

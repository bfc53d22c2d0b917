/*
 * Checks the configuration side of the library against expected values: the driver factory's
 * registry and active driver, how mapping file names are built and parsed, the delay range,
 * binding named parameters to properties, reading saved UI settings from XML, and the shared
 * settings list. Some tests touch process-wide state, namely the factory's active driver and the
 * list behind APSSettingsList.Me, so the list test clears it both before and after its checks.
 * Settings and mapping files go to fresh GUID-named paths under the temp folder so separate tests
 * do not reuse a file name.
 */
using System;
using System.IO;
using APSCommon.Drivers;
using APSCommon.General;
using PowerDataStructure;
using Xunit;

namespace APSCommon.Tests
{
    public class ConfigurationTests
    {
        [Fact]
        public void FactoryHandsOutOneDriverPerTypeAndRefusesOthers()
        {
            Assert.Contains(typeof(TTK2Driver), APSDriverFactory.EnumerateRegisteredDrivers());
            // Assert.Same shows the factory keeps one instance per driver type, whether asked
            // through GetTTK2Driver or by type.
            Assert.Same(APSDriverFactory.GetTTK2Driver(), APSDriverFactory.GetDriver(typeof(TTK2Driver)));
            APSDriverFactory.SetActiveDriver(typeof(APS3Driver));
            // After APS3 is selected by type, looking it up by APSVersion and asking for the
            // active driver must both yield that same instance.
            Assert.Same(APSDriverFactory.GetDriver(APSVersion.APS3), APSDriverFactory.GetActiveDriver());

            // Types that are not drivers are refused with InvalidCastException both when
            // registering and when looking up, while an APSVersion value with no driver gives
            // NotSupportedException instead.
            Assert.Throws<InvalidCastException>(() => APSDriverFactory.RegisterDriver(typeof(string)));
            Assert.Throws<InvalidCastException>(() => APSDriverFactory.GetDriver(typeof(string)));
            Assert.Throws<NotSupportedException>(() => APSDriverFactory.GetDriver((APSVersion)9));
        }

        [Fact]
        public void MappingFileNamesAreBuiltAndParsed()
        {
            var configuration = new APSConfiguration { PlatformVersion = PlatformVersion.Me8 };
            // For Me8 and an APS3 driver the name is "<version> Desktop <driver>.xml" under a
            // rooted directory.
            var fullName = ConfigurationUtils.GetFileFullName(configuration, new APS3Driver());
            Assert.True(Path.IsPathRooted(fullName));
            Assert.EndsWith("Me8 Desktop APS3.xml", fullName);
            // Shows that FILE_SEPARATOR is a backslash, so forward-slash relative paths become
            // Windows-style ones.
            Assert.Equal(@"Lists\image.bin", "Lists/image.bin".Replace("/", APSConfiguration.FILE_SEPARATOR));

            PlatformVersion version;
            string driverName;
            PlatformType type;
            // The doubled space shows that parsing tolerates repeated spaces between the version,
            // type and driver parts.
            ConfigurationUtils.GetConfigurationFromFileName("Me11  Desktop TTK2", out version, out driverName, out type);
            Assert.Equal(PlatformVersion.Me11, version);
            Assert.Equal("TTK2", driverName);
            // A name without the driver part is not parsed at all: the version stays None and the
            // driver name null.
            ConfigurationUtils.GetConfigurationFromFileName("Me11 Desktop", out version, out driverName, out type);
            Assert.Equal(PlatformVersion.None, version);
            Assert.Null(driverName);
        }

        [Fact]
        public void MissingOrBrokenMappingFileIsAMappingLoadError()
        {
            var driver = new TTK2Driver();
            // The first case is the missing file: nothing usable for Me8 is found in the default
            // directory, and the driver reports it as a SignalMappingLoadException.
            Assert.Throws<SignalMappingLoadException>(() => driver.ConfigureAPS(new APSConfiguration { PlatformVersion = PlatformVersion.Me8 }));

            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(folder);
            // The second case is a file under the default Me9 name that holds only one MeState
            // entry, which the driver rejects with the same exception.
            File.WriteAllText(Path.Combine(folder, "Me9 Desktop APS3.xml"), "<SignalMapping><State Type=\"MeState\" Value=\"MeOn\" Pattern=\"00001\" /></SignalMapping>");
            Assert.Throws<SignalMappingLoadException>(() => driver.ConfigureAPS(new APSConfiguration { PlatformMappingTableDirectoryPath = folder }));
        }

        [Fact]
        public void DelaysMustLieBetween50And360000Ms()
        {
            // Both ends of the range are inclusive: 50 and 360000 pass, 49 and 360001 fail.
            Assert.True(APSConfiguration.IsValidDelay(50) && APSConfiguration.IsValidDelay(360000));
            Assert.False(APSConfiguration.IsValidDelay(49) || APSConfiguration.IsValidDelay(360001));
            int delay;
            // The string overloads parse first, so text that is not a number counts as invalid
            // rather than throwing.
            Assert.False(APSConfiguration.IsValidDelay("fast", out delay));
            Assert.True(APSConfiguration.IsValidDelay("700"));
            // An out-of-range delay throws as soon as the property is set, and the reported
            // FieldName is "ResetHoldTime", not the property name ShortResetHoldTime.
            var exception = Assert.Throws<InvalidAPSFieldException>(() => new APSConfiguration { ShortResetHoldTime = 10 });
            Assert.Equal("ResetHoldTime", exception.FieldName);
            Assert.Throws<InvalidAPSFieldException>(() => new APSConfiguration { ClearCmosDelayAfterSecondG3 = 400000 });
        }

        [Fact]
        public void ParametersSetPropertiesByNameAndSkipNullValues()
        {
            // Each Parameter names a property and its type; one built without a value leaves that
            // property at its default, which the test expects to be 7000.
            var configuration = new APSConfiguration(new[]
            {
                new APSConfiguration.Parameter("ShortPowerHoldTime", typeof(int), 700),
                new APSConfiguration.Parameter("UnconditionalPowerHoldTime", typeof(int))
            });
            Assert.Equal(700, configuration.ShortPowerHoldTime);
            Assert.Equal(7000, configuration.UnconditionalPowerHoldTime);
            // A value whose type differs from the declared int fails, and Assert.Throws<Exception>
            // demands exactly Exception, not a subclass.
            Assert.Throws<Exception>(() => new APSConfiguration(new[] { new APSConfiguration.Parameter("ShortPowerHoldTime", typeof(int), "700") }));
        }

        /// <summary>
        /// Wraps the given APSUISettings elements in an ArrayOfAPSUISettings root, the shape a
        /// serialized list of them takes, and returns the new file's path.
        /// </summary>
        private static string WriteSettings(string entries)
        {
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
            File.WriteAllText(path, "<?xml version=\"1.0\"?><ArrayOfAPSUISettings>" + entries + "</ArrayOfAPSUISettings>");
            return path;
        }

        [Fact]
        public void SavedSettingsGiveTheSelectedEntryElseTheFirst()
        {
            // The second entry has SelectedAPS true, so it is returned although it is not first.
            var selected = WriteSettings("<APSUISettings><PlatformVersion>Me8</PlatformVersion></APSUISettings>" +
                "<APSUISettings><PlatformVersion>Me10</PlatformVersion><SelectedAPS>true</SelectedAPS></APSUISettings>");
            Assert.Equal(PlatformVersion.Me10, APSConfiguration.CreateApsConfiguration(selected).PlatformVersion);

            // With no entry selected, the first entry in file order is used.
            var noneSelected = WriteSettings("<APSUISettings><PlatformVersion>Me8</PlatformVersion></APSUISettings>" +
                "<APSUISettings><PlatformVersion>Me10</PlatformVersion></APSUISettings>");
            Assert.Equal(PlatformVersion.Me8, APSConfiguration.CreateApsConfiguration(noneSelected).PlatformVersion);

            Assert.Throws<FileNotFoundException>(() => APSConfiguration.CreateApsConfiguration(selected + ".missing"));
            // Me99 is not a PlatformVersion value, so reading fails; the test expects a plain
            // Exception whose message starts with the given text.
            var broken = WriteSettings("<APSUISettings><PlatformVersion>Me99</PlatformVersion></APSUISettings>");
            var exception = Assert.Throws<Exception>(() => APSConfiguration.CreateApsConfiguration(broken));
            Assert.StartsWith("Failed to deserialize configuration file", exception.Message);
        }

        [Fact]
        public void SettingsListKeepsOneEntryPerDeviceAndOneSelection()
        {
            // APSSettingsList.Me is shared, so the test empties it first and again at the end to
            // keep other tests unaffected.
            var list = APSSettingsList.Me;
            list.Clear();
            // DeviceID matching ignores case, so "ABC" counts as a duplicate of "abc" under APS3
            // and is not added; the same ID under TTK2 is a new entry, leaving two.
            list.AddSettingsIfNotExists(new APSUISettings(APSVersion.APS3) { DeviceID = "abc" });
            list.AddSettingsIfNotExists(new APSUISettings(APSVersion.APS3) { DeviceID = "ABC" });
            list.AddSettingsIfNotExists(new APSUISettings(APSVersion.TTK2) { DeviceID = "abc" });
            Assert.Equal(2, list.Count);
            Assert.Same(list[1], list.FindApsSettings(APSVersion.TTK2));
            Assert.Same(list[0], list.FindApsSettings(new APSUISettings(APSVersion.APS3) { DeviceID = "Abc" }));

            // With nothing selected, GetSelectedOrFirstDevice returns the first entry and also
            // marks it selected.
            Assert.Same(list[0], list.GetSelectedOrFirstDevice());
            Assert.True(list[0].SelectedAPS);
            // Selection is exclusive: selecting the second entry clears the flag on the first.
            list[1].SelectedAPS = true;
            Assert.False(list[0].SelectedAPS);
            Assert.Same(list[1], list.GetSelectedOrFirstDevice());
            list.Clear();
        }

        [Fact]
        public void DeviceFullNameSplitsAtTheFirstSeparator()
        {
            // Splitting happens at the first " - " only: "A1 - Bench - 2" gives ID "A1" and name
            // "Bench - 2", and joining them restores the original text.
            var settings = new APSUISettings { DeviceFullName = "A1 - Bench - 2" };
            Assert.Equal("A1", settings.DeviceID);
            Assert.Equal("Bench - 2", settings.DeviceName);
            Assert.Equal("A1 - Bench - 2", settings.DeviceFullName);
            // An empty device name yields just the ID, with no trailing separator.
            Assert.Equal("A1", APSUISettings.GetDeviceFullName("A1", ""));
            Assert.Equal("A1", new APSUISettings { DeviceFullName = "A1" }.DeviceFullName);
        }
    }
}

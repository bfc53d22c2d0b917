/*
 * Reads DriverAttribute metadata from driver types and maps platform configurations to and from
 * mapping-file names of the form "<PlatformVersion> <PlatformType> <DriverName>.xml".
 * GetFileFullName builds that name and resolves it against the configured directory.
 * GetConfigurationFromFileName parses the three space-separated keys back out.
 */
using System;
using System.Linq;
using System.Reflection;
using APSCommon.Drivers;
using PowerDataStructure;
using log4net;

namespace APSCommon.General
{
    public class ConfigurationUtils
    {
        /// <summary>
        /// Starts empty and is used as is when the settings list is saved, so it must be assigned
        /// before any save.
        /// </summary>
        public static string ApsSettingsFileFullPath = String.Empty;

        private const int PLATFORM_VERSION_INDEX = 0;
        private const int PLATFORM_TYPE_INDEX = 1;
        private const int DRIVER_NAME_INDEX = 2;
        private const int STRING_ARRAY_LENGTH = 3;

        /// <summary>
        /// If a type carries several DriverAttribute instances, only the first one is used. Null
        /// means the type has none.
        /// </summary>
        public static DriverAttribute GetDriverAttribute(Type type)
        {
            var attributes = Attribute.
                GetCustomAttributes(type).OfType<DriverAttribute>();

            var driverAttributes = attributes as DriverAttribute[] ?? attributes.ToArray();
            if (!driverAttributes.Any())
            {
                return null;
            }
            return driverAttributes.First();
        }

        private static string GetDriverName(Type type)
        {
            var driverAttribute = GetDriverAttribute(type);
            if (driverAttribute != null)
            {
                return driverAttribute.EnumName;
            }
            return null;
        }

        public static string GetDriverDescription(Type type)
        {
            var driverAttribute = GetDriverAttribute(type);
            if (driverAttribute != null)
            {
                return driverAttribute.Description;
            }
            return null;
        }

        /// <summary>
        /// Extracts information about platform configuration 
        /// from file name according to the file name convention keys -
        /// PlatformVersion PlatformType DriverName  
        /// </summary>
        public static void GetConfigurationFromFileName(string fileName,
            out PlatformVersion platformVersion, out string driverName, out PlatformType platformType)
        {
            // The outputs start as defaults, so a name without exactly three tokens returns them
            // unchanged instead of throwing.
            platformType = default(PlatformType);
            driverName = null;
            platformVersion = PlatformVersion.None;

            // Splitting on spaces drops runs of blanks, so "  X   Y  Z " yields the tokens X, Y
            // and Z.
            string[] configData = fileName.Trim().Split(
                new[] { " " }, StringSplitOptions.RemoveEmptyEntries);
            if (configData.Length != STRING_ARRAY_LENGTH) return;

            // Parsing ignores case but throws if a token names no enum member, so a name with
            // three tokens can still fail here.
            platformVersion = (PlatformVersion)Enum.Parse(typeof(PlatformVersion), configData[PLATFORM_VERSION_INDEX], true);
            platformType = (PlatformType)Enum.Parse(typeof(PlatformType), configData[PLATFORM_TYPE_INDEX], true);
            driverName = configData[DRIVER_NAME_INDEX];
                                           
        }
        /// <summary>
        /// Extracts full file path from configuration according to driver current driver and 
        /// following naming convention keys -
        /// PlatformVersion PlatformType DriverName.xml  
        /// </summary>
        public static string GetFileFullName(APSConfiguration configuration,
            IAPSDriver apsDriver)
        {
            // The key order must match the indices used by GetConfigurationFromFileName: version,
            // then type, then driver name.
            var configData = new[]
                                 {
                                     configuration.PlatformVersion.ToString(),
                                     configuration.PlatformType.ToString(),
                                     // TTK2 uses the APS3 mapping files
                                     "TTK2".Equals(GetDriverName(apsDriver.GetType())) 
                                     ? "APS3" : GetDriverName(apsDriver.GetType())
                                 };

            // Example: version X, type Y and driver Z give "X Y Z.xml". If the mapping directory
            // is absolute, its root is kept.
            var filePath = string.Join(" ", configData) + ".xml";
            // Check if platform mapping table path is relative path
            var platformConfigurationFileFullPath =
                System.IO.Path.Combine(configuration.PlatformMappingTableDirectoryPath, filePath);
            // Combine relative path with the executing APS assembly
            if (!System.IO.Path.IsPathRooted(platformConfigurationFileFullPath))
            {
                // Relative results, such as the default ".\Configuration\PlatformMappings\", are
                // anchored to the executing assembly's directory instead of the current working
                // directory.
                platformConfigurationFileFullPath =
                System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
                                platformConfigurationFileFullPath);
            }
            return platformConfigurationFileFullPath;
        }
    }
}

/*
 * Shared string and timing constants: product names, the app-data folder, default and allowed
 * button hold times, port address limits, the device-name separator, and the clear-CMOS delays
 * together with the instruction text built from them. Times are in milliseconds unless marked
 * otherwise.
 */
using System;
using System.IO;

namespace APSCommon.General
{
    [Serializable]
    public static class Constants
    {
        public const string APS_ACRONYM_PRODUCT_NAME = "Intel® APS";
        public const string TTK2_ACRONYM_PRODUCT_NAME = "Intel® TTK2";

        public const string APS_SOFTWARE_ACRONYM_PRODUCT_NAME = "Intel® APS Software";
        public const string APS_SOFTWARE_FULL_PRODUCT_NAME = "Intel® Automated Power Switch Software";

        private const string INTEL_APS_FOLDER = @"Intel_Corporation\APS_Software";
        /// <summary>
        /// Resolved once per process under the user's local application data folder.
        /// </summary>
        public static readonly string ApsAppDataFolder =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), INTEL_APS_FOLDER);

        public const string PLATFORM_MAPPING_TABLE_DIRECTORY_PATH_DEFAULT = @".\Configuration\PlatformMappings\";

        public const string DEVICE_NAME = "Intel(R)_APS A";

        public const int ONE_SECOND_DELAY = 1000;

        public const int DEFAULT_PWR_RST_BUTTON_HOLD_TIME = 500;
        public const int DEFAULT_UPWRD_BUTTON_HOLD_TIME = 7000;
        public const int DEFAULT_SERVICE_OPERATION_TIMEOUT = 60000;
        public const int LATCH_CLOSE_DELAY = 150; // ms
        public const int LATCH_OPEN_DELAY = 3;    // us
        /// <summary>
        /// Bounds for the configurable hold and clear-CMOS delays. The error strings below embed
        /// them and read "between 50 and 360000".
        /// </summary>
        public const int MINIMUM_DELAY = 50; // msec            
        public const int MAXIMUM_DELAY = 360000; // msec   
        public static string ERROR_INVALID_BUTTON_HOLD_DELAY = String.Format("Button hold value should be between {0} and {1}",
            MINIMUM_DELAY, MAXIMUM_DELAY);

        public static string ERROR_INVALID_CLEAR_CMOS_DELAY = 
            String.Format("Clear CMOS delay after no power value should be between {0} and {1}",
            MINIMUM_DELAY, MAXIMUM_DELAY);

        /// <summary>
        /// These are hexadecimal strings, so the port range runs from 0x1 to 0xFFFF.
        /// </summary>
        public const string MINIMUM_PORT_ADDRESS_VALUE = "1";
        public const string MAXIMUM_PORT_ADDRESS_VALUE = "FFFF";

        public const string ERROR_UNKNOWN_VERSION = "No Such Version";

        public const string UNABLE_TO_POLL_STATUS_STRING = "N/A";

        /// <summary>
        /// Joins the device ID and name in DeviceFullName. Splitting uses its first occurrence, so
        /// all three characters, spaces included, must match exactly.
        /// </summary>
        public const string NAME_SEPARATOR = " - ";

        /// <summary>
        /// Defaults for the two configurable waits. The connecting-power wait and the
        /// jumper-opening wait are fixed and built into the message below.
        /// </summary>
        public const int CLEAR_CMOS_DELAY_AFTER_FIRST_G3 = 10000; // 10 sec
        public const int CLEAR_CMOS_DELAY_AFTER_CONNECTING_POWER = 8000; // 8 sec
        public const int CLEAR_CMOS_DELAY_AFTER_SECOND_G3 = 10000; // 10 sec
        public const int CLEAR_CMOS_DELAY_AFTER_OPENNING_JUMPER = 2000; // 2 sec

        /// <summary>
        /// Composite format string: {0} and {1} are left for the two configurable G3 delays, while
        /// the other waits are concatenated in when the type is initialized.
        /// </summary>
        public static readonly string CLEAR_CMOS_PROCESS_MESSAGE =
            "     (1) Disconnect all power sources and wait {0} msec" + Environment.NewLine +
            "     (2) Shunt Clear CMOS jumper and wait " + ONE_SECOND_DELAY +
                " msec" + Environment.NewLine +
            "     (3) Re-connect AC only and wait " + CLEAR_CMOS_DELAY_AFTER_CONNECTING_POWER +
                " msec" + Environment.NewLine +
            "     (4) Disconnect all power sources and wait {1} msec" + Environment.NewLine +
            "     (5) Open the Clear CMOS jumper and wait " + CLEAR_CMOS_DELAY_AFTER_OPENNING_JUMPER +
                " msec" + Environment.NewLine +
            "     (6) Re-connect AC only" + Environment.NewLine;
    }
}

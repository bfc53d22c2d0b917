/*
 * Holds the settings for one platform under test: platform type and version, how long the power
 * and reset buttons are held, the two clear-CMOS delays and a mapping-table directory. The default
 * constructor fills every setting from constants. The parameter constructor then overlays named
 * values by reflection. The static factory reads an XML list of such settings and returns one of
 * them. Each timing property passes through IsValidDelay, so an out-of-range value is logged and
 * rejected with InvalidAPSFieldException, and the old value is kept.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Serialization;
using APSCommon.General;
using PowerDataStructure;
using log4net;

namespace APSCommon.General
{
    /// <summary>
    /// APS Configuration - Platform Type and Platform Version
    /// </summary>
    [Serializable]
    public class APSConfiguration : MarshalByRefObject
    {
        /// <summary>
        /// Per-instance logger, used by the validating setters and by InitializeByParameters to
        /// record a failure before it is thrown.
        /// </summary>
        private readonly ILog _logger = LogManager.GetLogger(typeof(APSConfiguration));

        /// <summary>
        /// APS Configuration - Platform Type and Platform Version
        /// Type: platform type is the type fo which the test is configured
        /// Version: platform version is the platform version of the type (ME8\ME9\etc..)
        /// </summary>
        public APSConfiguration()
        {
            // The defaults go through the validating setters, so each timing constant must lie
            // within the delay range or construction itself throws.
            PlatformVersion = PlatformVersion.Me9;
            ShortPowerHoldTime = Constants.DEFAULT_PWR_RST_BUTTON_HOLD_TIME;
            ShortResetHoldTime = Constants.DEFAULT_PWR_RST_BUTTON_HOLD_TIME;
            UnconditionalPowerHoldTime = Constants.DEFAULT_UPWRD_BUTTON_HOLD_TIME;
            PlatformType = PlatformType.Desktop;
            ClearCmosDelayAfterFirstG3 = Constants.CLEAR_CMOS_DELAY_AFTER_FIRST_G3;
            ClearCmosDelayAfterSecondG3 = Constants.CLEAR_CMOS_DELAY_AFTER_SECOND_G3;
            PlatformMappingTableDirectoryPath = Constants.PLATFORM_MAPPING_TABLE_DIRECTORY_PATH_DEFAULT;
        }

        /// <summary>
        /// Chains to the default constructor first, so any property not named in the parameters
        /// keeps its default; for example, passing only ShortPowerHoldTime = 200 leaves
        /// PlatformType as Desktop.
        /// </summary>
        public APSConfiguration(IEnumerable<Parameter> parameters):this()
        {
            InitializeByParameters(parameters);

        }

        /// <summary>
        /// Each parameter with a non-null value is matched by case-sensitive name to a public
        /// property and assigned by reflection. An unknown name, a value of the wrong type or a
        /// rejected delay is logged and rethrown as a general Exception wrapping the cause.
        /// Properties assigned before the failing parameter keep their new values.
        /// </summary>
        private void InitializeByParameters(IEnumerable<Parameter> parameters)
        {
            try
            {
                foreach (var parameter in parameters)
                {
                    if (parameter.ParameterValue != null)
                    {
                        // SetValue does not convert, so the value must already be of the
                        // property's type: an int 200 works for ShortResetHoldTime, but the string
                        // "200" throws.
                        GetType().GetProperty(parameter.ParameterName).SetValue(this, parameter.ParameterValue, null);
                    }
                }
            }
            catch (Exception e)
            {
                const string msg = "Can not initialize APSConfiguration instance by the given Configuration parameters!! Check the given Configuration Parameters format!!";
                _logger.Error(msg, e);
                throw new Exception(msg, e);
            }
        }

        /// <summary>
        /// File Separator used for Unix-Windows path compatibility 
        /// (ListFile contains Unix format, Intel?SSR.Services works only with Windows formatted paths)  
        /// </summary>
        public const string FILE_SEPARATOR = @"\";

        /// <summary>
        /// Default PlatformType
        /// </summary>
        public const PlatformType DEFAULT_PLATFORM_TYPE = PlatformType.Desktop;

        /// <summary>
        /// Default PlatformVersion
        /// </summary>
        public const PlatformVersion DEFAULT_PLATFORM_VERSION = PlatformVersion.Me9;

        /// <summary>
        /// SDB Knob value for platforms connected to SDB boards
        /// (from Mar 2015 - will be available in all platforms
        /// </summary>
        public const bool DEFAULT_IS_SDB_CONNECTED = true;

        #region Members

        private PlatformType _platformType;
        private int _clearCmosDelayAfterFirstG3;
        private int _clearCmosDelayAfterSecondG3;

        private int _resetHoldTime;
        private int _powerHoldTime;
        private int _unconditionalPowerHoldTime;

        #endregion Members

        #region Properties

        /// <summary>
        /// Type of selected platform
        /// </summary>
        [XmlElement(Namespace = "ApsConfiguration")]
        public PlatformType PlatformType
        {
            get { return _platformType; }
            set
            {
                    _platformType = value;
            }
        }

        /// <summary>
        /// Version of selected platform
        /// </summary>
        public PlatformVersion PlatformVersion { get; set; }

        /// <summary>
        /// Accepts only values within the inclusive delay range. Otherwise it logs, throws with
        /// field name "ResetHoldTime" and keeps the previous value.
        /// </summary>
        public int ShortResetHoldTime
        {
            get { return _resetHoldTime; }
            set
            {
                if (IsValidDelay(value))
                {
                    _resetHoldTime = value;
                }
                else
                {
                    var ex = new InvalidAPSFieldException("ResetHoldTime", Constants.ERROR_INVALID_BUTTON_HOLD_DELAY);
                    _logger.Error(string.Format("Error Setting {0}",ex.FieldName),ex);
                    throw ex;
                }
            }
        }

        /// <summary>
        /// Same validation as ShortResetHoldTime; a rejected value is reported under the field name
        /// "PowerHoldTime".
        /// </summary>
        public int ShortPowerHoldTime
        {
            get { return _powerHoldTime; }
            set
            {
                if (IsValidDelay(value))
                {
                    _powerHoldTime = value;
                }
                else
                {
                    var ex = new InvalidAPSFieldException("PowerHoldTime", Constants.ERROR_INVALID_BUTTON_HOLD_DELAY);
                    _logger.Error(string.Format("Error Setting {0}", ex.FieldName), ex);
                    throw ex;
                }
            }
        }

        /// <summary>
        /// Same delay range as the short hold times; rejection reports
        /// "UnconditionalPowerHoldTime".
        /// </summary>
        public int UnconditionalPowerHoldTime
        {
            get { return _unconditionalPowerHoldTime; }
            set
            {
                if (IsValidDelay(value))
                {
                    _unconditionalPowerHoldTime = value;
                }
                else
                {
                    var ex = new InvalidAPSFieldException("UnconditionalPowerHoldTime", Constants.ERROR_INVALID_BUTTON_HOLD_DELAY);
                    _logger.Error(string.Format("Error Setting {0}", ex.FieldName), ex);
                    throw ex;
                }
            }
        }

        /// <summary>
        /// Validated against the same range as the hold times, but a rejection carries the
        /// clear-CMOS error message instead of the button-hold one.
        /// </summary>
        public int ClearCmosDelayAfterFirstG3
        {
            get { return _clearCmosDelayAfterFirstG3; }
            set
            {
                if (IsValidDelay(value))
                {
                    _clearCmosDelayAfterFirstG3 = value;
                }
                else
                {
                    var ex = new InvalidAPSFieldException("ClearCmosDelayAfterFirstG3", Constants.ERROR_INVALID_CLEAR_CMOS_DELAY);
                    _logger.Error(string.Format("Error Setting {0}", ex.FieldName), ex);
                    throw ex;
                }
            }
        }

        public int ClearCmosDelayAfterSecondG3
        {
            get { return _clearCmosDelayAfterSecondG3; }
            set
            {
                if (IsValidDelay(value))
                {
                    _clearCmosDelayAfterSecondG3 = value;
                }
                else
                {
                    var ex = new InvalidAPSFieldException("ClearCmosDelayAfterSecondG3", Constants.ERROR_INVALID_CLEAR_CMOS_DELAY);
                    _logger.Error(string.Format("Error Setting {0}", ex.FieldName), ex);
                    throw ex;
                }
            }
        }

        /// <summary>
        /// Not validated; any string, including null, is stored as given.
        /// </summary>
        public string PlatformMappingTableDirectoryPath { get; set; }
        #endregion Properties

        /// <summary>
        /// Only the platform type is reported. Argument {1} is the type and {0} is the trailing
        /// newline.
        /// </summary>
        public override string ToString()
        {
            return string.Format("Platform Type: {1}{0}", Environment.NewLine, PlatformType);
        }

        /// <summary>
        /// A relative path is resolved against the executing assembly's directory, not the working
        /// directory. A missing file raises FileNotFoundException, and unreadable XML raises an
        /// Exception wrapping the cause. From the list, the first entry is the default, but any
        /// entry flagged SelectedAPS replaces it. An empty list yields a fresh default
        /// configuration.
        /// </summary>
        public static APSConfiguration CreateApsConfiguration(string pathToXmlConfigFile)
        {
            // For example, "Config\aps.xml" becomes "<assembly directory>\Config\aps.xml".
            if (!Path.IsPathRooted(pathToXmlConfigFile))
            {
                var root = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                pathToXmlConfigFile = Path.Combine(root, pathToXmlConfigFile);
            }

            if (!File.Exists(pathToXmlConfigFile))
            {
                var msg = "Configuration file was not found";
                if (!string.IsNullOrEmpty(pathToXmlConfigFile))
                {
                    msg += " in path: " + pathToXmlConfigFile + "\n";
                }
                throw new FileNotFoundException(msg);
            }

            // Deserialization builds each entry with the parameterless constructor and then its
            // validating setters. An out-of-range delay in the file therefore surfaces as a
            // deserialization failure.
            var serializer = new XmlSerializer(typeof(APSSettingsList));

            APSSettingsList settingsList;

            using (TextReader readFile = new StreamReader(pathToXmlConfigFile))
            {
                try
                {
                    settingsList = (APSSettingsList)serializer.Deserialize(readFile);

                }
                catch (Exception e)
                {
                    var msg = "Failed to deserialize configuration file\n";
                    // XmlSerializer wraps the real error in an InvalidOperationException, so the
                    // inner message usually says what was wrong in the file.
                    if (e.InnerException != null)
                    {
                        msg += "Inner Message:\n";
                        msg += e.InnerException.Message + "\n";
                    }
                    msg += "The APS Software will ignore the file, and will load the default settings";

                    throw new Exception(msg, e);
                }
                finally
                {
                    readFile.Close();
                }
            }
            var apsConfiguration = new APSConfiguration();
            if (settingsList != null && settingsList.Count > 0)
            {
                apsConfiguration = settingsList[0];
                // Each selected entry overwrites the previous pick, so the last one wins; with
                // entries A, B (selected) and C (selected), C is returned.
                foreach (var apsSetting in settingsList.Where(apsSetting => apsSetting.SelectedAPS))
                {
                    apsConfiguration = apsSetting;
                }
            }
            return apsConfiguration;
        }

        /// <summary>
        /// Parses the string and range-checks it. intDelay receives the parsed number even when it
        /// is out of range, and 0 when parsing fails.
        /// </summary>
        public static bool IsValidDelay(String delay, out int intDelay)
        {
            if (int.TryParse(delay, out intDelay) && IsValidDelay(intDelay))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Both bounds are inclusive: MINIMUM_DELAY and MAXIMUM_DELAY themselves are valid.
        /// </summary>
        public static bool IsValidDelay(int delay)
        {
            return (delay >= Constants.MINIMUM_DELAY && delay <= Constants.MAXIMUM_DELAY);
        }

        /// <summary>
        /// Same test as the out overload without returning the parsed number; "abc" or an empty
        /// string gives false.
        /// </summary>
        public static bool IsValidDelay(string delay)
        {
            int intDelay;
            if (int.TryParse(delay, out intDelay) && IsValidDelay(intDelay))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// For callers that want an exception rather than a bool; the message carries the rejected
        /// delay and both bounds.
        /// </summary>
        public static void VerifyDelay(int delay)
        {
            if (!IsValidDelay(delay))
            {
                throw new APSException(string.Format("The delay of {0} millisecond, is invalid. The delay must be more than {1} and less than {2}", delay, Constants.MINIMUM_DELAY, Constants.MAXIMUM_DELAY));
            }
        }

        #region Nested type: Parameter

        /// <summary>
        /// A name/type/value triple consumed by InitializeByParameters, which reads only the name
        /// and the value.
        /// </summary>
        public class Parameter
        {
            private string _parameterName;
            private Type _parameterType;
            private object _parameterValue;

            /// <summary>
            /// Leaves the value null, which InitializeByParameters skips, so the matching property
            /// keeps its default.
            /// </summary>
            public Parameter(string parameterName, Type parameterType)
            {
                _parameterName = parameterName;
                _parameterType = parameterType;
                _parameterValue = null;
            }

            public Parameter(string parameterName, Type parameterType, object parameterValue)
            {
                _parameterName = parameterName;
                _parameterType = parameterType;
                _parameterValue = parameterValue;
            }

            public string ParameterName
            {
                get { return _parameterName; }
                set { _parameterName = value; }
            }

            public Type ParameterType
            {
                get { return _parameterType; }
                set { _parameterType = value; }
            }

            public object ParameterValue
            {
                get { return _parameterValue; }
                set { _parameterValue = value; }
            }
        }

        #endregion
    }
}

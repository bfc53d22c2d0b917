/*
 * Per-device settings entry stored in APSSettingsList: an APSConfiguration plus device identity,
 * APS version, a selection flag, extended-input enablement and custom relay names. The device ID
 * and the device name are saved separately. DeviceFullName joins them with
 * Constants.NAME_SEPARATOR for display and splits an assigned value back the same way. Both
 * constructors run LoadDefault, and XmlSerializer goes through the parameterless one before
 * overwriting the saved members.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml.Serialization;
using APSCommon.General;
using log4net;

namespace APSCommon.General
{
    public class APSUISettings : APSConfiguration
    {
        private const APSVersion DEFAULT_APS_VERSION = APSVersion.APS3;
        private static readonly ILog _logger = LogManager.GetLogger(typeof(APSUISettings));

        public string DeviceID { get; set; }
        public string DeviceName { get; set; }
        /// <summary>
        /// Not serialized, because it is derived from DeviceID and DeviceName, which are. Assigning
        /// "ABC - bench" sets DeviceID to "ABC" and DeviceName to "bench".
        /// </summary>
        [XmlIgnore]
        public string DeviceFullName
        {
            get { return GetDeviceFullName(DeviceID, DeviceName); }
            set
            {
                DeviceID = GetDeviceId(value);
                DeviceName = GetDeviceName(value);
            }
        }

        private bool _selectedAPS;

        public bool SelectedAPS
        {
            get { return _selectedAPS; }
            // Setting true clears the flag on every entry of APSSettingsList.Me before setting
            // this one, which keeps selection exclusive within that singleton. Setting false
            // touches only this entry.
            set
            {
                if (value) APSSettingsList.Me.ResetSelected();
                _selectedAPS = value;
            }
        }
        /// <summary>
        /// Runtime status only, so it is left out of the saved file.
        /// </summary>
        [XmlIgnore]
        public bool DeviceConnected { get; set; }

        public APSVersion ApsVersion { get; set; }

        public EnablementStatus Inex1Status;
        public EnablementStatus Inex2Status;
        public EnablementStatus Inex3Status;
        public EnablementStatus Inex4Status;
        public EnablementStatus Inex5Status;

        /// <summary>
        /// Custom display name for a relay index. XmlSerializer needs the parameterless
        /// constructor.
        /// </summary>
        public class RelayEx
        {
            public int Index;
            public string CustomName;

            public RelayEx() { }
            public RelayEx(int index, string customName)
            {
                Index = index; CustomName = customName;
            }
        }

        public List<RelayEx> RelaysEx;

        /// <summary>
        /// Ctor
        /// </summary>
        public APSUISettings()
        {
            ApsVersion = DEFAULT_APS_VERSION;
            LoadDefault();
        }

        /// <summary>
        /// Ctor
        /// </summary>
        /// <param name="apsVersion"></param>
        public APSUISettings(APSVersion apsVersion)
        {
            ApsVersion = apsVersion;
            LoadDefault();
        }

        /// <summary>
        /// Load APS Device with default settings.
        /// </summary>
        public void LoadDefault()
        {
            RelaysEx = new List<RelayEx>();
            // Clears both DeviceID and DeviceName through the DeviceFullName setter.
            DeviceFullName = string.Empty;
            DeviceConnected = false;
            ClearCmosDelayAfterFirstG3 = Constants.CLEAR_CMOS_DELAY_AFTER_FIRST_G3;
            ClearCmosDelayAfterSecondG3 = Constants.CLEAR_CMOS_DELAY_AFTER_SECOND_G3;
        }

        /// <summary>
        /// Fills the message's {0} and {1} with the two configured G3 delays; the other waits in
        /// the message are fixed constants.
        /// </summary>
        public string GetClearCmosMessage()
        {
            return string.Format(Constants.CLEAR_CMOS_PROCESS_MESSAGE,
                ClearCmosDelayAfterFirstG3, ClearCmosDelayAfterSecondG3);
        }

        /// <summary>
        /// Returns the ID alone when either part is missing: ("ABC", "") gives "ABC", (null, "x")
        /// gives null, and ("ABC", "bench") gives "ABC - bench".
        /// </summary>
        public static string GetDeviceFullName(string deviceId, string deviceName)
        {
            if (string.IsNullOrEmpty(deviceName) || string.IsNullOrEmpty(deviceId))
            {
                return deviceId;
            }
            return deviceId + Constants.NAME_SEPARATOR + deviceName;
        }

        /// <summary>
        /// Splits at the first separator, so "A - B - C" gives "A". A string without the separator
        /// is taken as a bare ID.
        /// </summary>
        public static string GetDeviceId(string fullName)
        {
            if (string.IsNullOrEmpty(fullName))
            {
                return string.Empty;
            }
            if (!fullName.Contains(Constants.NAME_SEPARATOR))
            {
                return fullName;
            }
            return fullName.Substring(0, fullName.IndexOf(Constants.NAME_SEPARATOR));
        }

        /// <summary>
        /// Takes everything after the first separator, so "A - B - C" gives "B - C". A bare ID
        /// yields an empty name.
        /// </summary>
        private static string GetDeviceName(string fullName)
        {
            if (string.IsNullOrEmpty(fullName))
            {
                return string.Empty;
            }
            if (!fullName.Contains(Constants.NAME_SEPARATOR))
            {
                return string.Empty;
            } 
            return fullName.Substring(fullName.IndexOf(Constants.NAME_SEPARATOR) + Constants.NAME_SEPARATOR.Length);
        }

        /// <summary>
        /// Multi-line summary of the timing settings in milliseconds; the last line has no trailing
        /// newline.
        /// </summary>
        public override string ToString()
        {
            var result = new StringBuilder();
            result.Append("Platform Type: ");
            result.AppendLine(PlatformType.ToString());

            result.Append("Platform Version: ");
            result.AppendLine(PlatformVersion.ToString());

            result.Append("PWR Button Hold Time: ");
            result.AppendLine(ShortPowerHoldTime + " (ms)");

            result.Append("RST Button Hold Time: ");
            result.AppendLine(ShortResetHoldTime + " (ms)");

            result.Append("Unconditional Power Down Hold Time: ");
            result.AppendLine(UnconditionalPowerHoldTime + " (ms)");

            result.Append("Hold Time- Clear CMOS after first no power : ");
            result.AppendLine(ClearCmosDelayAfterFirstG3 + " (ms)");

            result.Append("Hold Time- Clear CMOS after second no power: ");
            result.Append(ClearCmosDelayAfterSecondG3 + " (ms)");
            return result.ToString();
        }
    }
}

/*
 * Process-wide list of saved device settings, reached through the lazily created Me instance and
 * saved as XML to ConfigurationUtils.ApsSettingsFileFullPath. Entries are keyed by APS version
 * plus a case-insensitive device ID, and AddSettingsIfNotExists uses that key to skip duplicates.
 * Selection is exclusive within Me: setting SelectedAPS true on any entry first clears the flag on
 * every entry of Me.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Xml.Serialization;
using APSCommon.General;
using log4net;

namespace APSCommon.General
{
    public class APSSettingsList : List<APSUISettings>
    {
        private static APSSettingsList _singleton;
        private static readonly object _lock = new object();
        private static readonly ILog _logger = LogManager.GetLogger(typeof(APSSettingsList));

        /// <summary>
        /// Double-checked locking: the outer null test skips the lock once the list exists, and the
        /// inner test stops two threads that both saw null from creating two lists.
        /// </summary>
        public static APSSettingsList Me
        {
            get
            {
                if (_singleton == null)
                {
                    lock (_lock)
                    {
                        if (_singleton == null)
                            _singleton = new APSSettingsList();
                    }
                }
                return _singleton;
            }
        }

        /// <summary>
        /// When nothing is selected, this marks the first entry as selected, so the call changes
        /// state. It returns null only for an empty list.
        /// </summary>
        public APSUISettings GetSelectedOrFirstDevice()
        {
            var selected = GetSelectedDevice();
            if (selected == null && Count > 0)
            {
                this[0].SelectedAPS = true;
                return this[0];
            }
            return selected;
        }

        public APSUISettings[] FindAllApsSettings(APSVersion apsVersion)
        {
            return FindAll(
                settings => settings.ApsVersion == apsVersion).ToArray();
        }

        public APSUISettings FindApsSettings(APSVersion apsVersion)
        {
            return Find(settings => settings.ApsVersion == apsVersion);
        }

        /// <summary>
        /// Requires the same version and the same device ID ignoring case, so "abc" matches a
        /// stored "ABC".
        /// </summary>
        public APSUISettings FindApsSettings(APSUISettings newSettings)
        {
            return Find(settings => settings.ApsVersion == newSettings.ApsVersion &&
                settings.DeviceID.Equals(newSettings.DeviceID, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Duplicates are skipped without notice. A null DeviceID never counts as existing, so such
        /// settings are always added.
        /// </summary>
        public void AddSettingsIfNotExists(APSUISettings settings)
        {
            if (!IsApsSettingsExists(settings.ApsVersion, settings.DeviceID))
            {
                Add(settings);
            }
        }

        public void ResetSelected()
        {
            ForEach(config =>
                        {
                            if (config.SelectedAPS) config.SelectedAPS = false;
                        });
        }

        /// <summary>
        /// FileMode.Create truncates any existing file, so afterwards the file holds exactly the
        /// current list. Failures are logged and rethrown.
        /// </summary>
        public void SaveSettingsListToFile()
        {
            try
            {
                _logger.Info("Trying to serialize APS setting list to APS settings file");
                var serializer = new XmlSerializer(typeof(APSSettingsList));
                using (var fileStream = new FileInfo(ConfigurationUtils.ApsSettingsFileFullPath).Open(FileMode.Create, FileAccess.Write))
                {
                    fileStream.SetAccessControl(new FileSecurity());
                    using (TextWriter writer = new StreamWriter(fileStream))
                    {
                        serializer.Serialize(writer, this);
                    }
                }
                _logger.Info("Serialize APS setting list was done successfully");
            }
            catch (Exception e)
            {
                _logger.Error("Error Saving Configuration\n", e);
                throw;
            }
        }

        private bool IsApsSettingsExists(APSVersion apsVersion, string deviceId)
        {
            if (deviceId == null) return false;
            return Exists(settings => settings.ApsVersion == apsVersion &&
                deviceId.Equals(settings.DeviceID, StringComparison.OrdinalIgnoreCase));
        }


        /// <summary>
        /// Returns the first entry flagged SelectedAPS, or null when none is flagged.
        /// </summary>
        private APSUISettings GetSelectedDevice()
        {
            if (Count == 0) return null;
            return Find(settings => settings.SelectedAPS);
        }
    }
}

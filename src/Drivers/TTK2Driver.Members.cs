/*
 * Completes TTK2Driver with the members that keep simple local state or that the TTK2 board cannot
 * do. It keeps a custom device name, a table of extended-input enablement and the configuration
 * parameter list. Deep-sleep and extended-signal reads decode platform signals, using the signal
 * mapping and the _lock that this class also uses elsewhere. Members without TTK2 hardware behind
 * them throw NotSupportedException with one shared message, so callers of the common driver
 * interface must be ready to catch it.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using APSCommon.General;

using PowerDataStructure;

namespace APSCommon.Drivers
{
    /// <summary>
    /// The IAPSDriver members that TTK2Driver.cs leaves out. What the TTK2 hardware has no part for
    /// throws NotSupportedException.
    /// </summary>
    public partial class TTK2Driver
    {
        private const string NOT_SUPPORTED_MESSAGE = "The requested operation is not supported by this version of Intel® TTK2 device.";

        /// <summary>
        /// Starts empty and is read and written without the lock.
        /// </summary>
        private string _deviceCustomName = string.Empty;

        /// <summary>
        /// By default there is one parameter, named after the PlatformType enum and typed by it.
        /// SetConfigurationParameters replaces the whole list, and GetConfigurationParameters
        /// returns this same list object, so a caller that edits it edits the driver's list.
        /// </summary>
        private List<APSConfiguration.Parameter> _configurationParameters = new List<APSConfiguration.Parameter>
        {
            new APSConfiguration.Parameter(typeof(PlatformType).Name, typeof(PlatformType))
        };

        /// <summary>
        /// All five extended inputs start enabled. SetExtendedInputEnablementStatus can add entries
        /// for other keys, because it writes through the indexer.
        /// </summary>
        private readonly Dictionary<ExtendedSignals, EnablementStatus> _extendedSignalsStatus = new Dictionary<ExtendedSignals, EnablementStatus>
        {
            { ExtendedSignals.Inex1, EnablementStatus.Enable },
            { ExtendedSignals.Inex2, EnablementStatus.Enable },
            { ExtendedSignals.Inex3, EnablementStatus.Enable },
            { ExtendedSignals.Inex4, EnablementStatus.Enable },
            { ExtendedSignals.Inex5, EnablementStatus.Enable }
        };

        /// <summary>
        /// The device id is dropped; the parameterless InitializeComponent does the work.
        /// </summary>
        public bool InitializeComponent(string deviceId)
        {
            return InitializeComponent();
        }

        /// <summary>
        /// The one TTK2 device, while its power control is initialized.
        /// </summary>
        public string[] GetConnectedDevices()
        {
            // An empty array, not null, is returned before initialization, so callers can test
            // Length alone.
            return _pwrCtrlStateObj.IsInitialized() ? new[] { Constants.TTK2_ACRONYM_PRODUCT_NAME } : new string[] { };
        }

        public void SetDeviceName(string deviceName)
        {
            _deviceCustomName = deviceName;
        }

        public string GetDeviceName()
        {
            return _deviceCustomName;
        }

        public bool IsSystemInDeepSleep(BitArray platformSignals)
        {
            DeepSleepState deepSleepState;
            // TryGetState looks only at entries whose state type is named DeepSleepState and takes
            // the first whose masked pattern matches. No match, or a match on NotInDeepSleep,
            // gives false.
            if (_platformSignalMapping.TryGetState(platformSignals, out deepSleepState))
            {
                switch (deepSleepState)
                {
                    case DeepSleepState.DS3:
                    case DeepSleepState.DS4:
                    case DeepSleepState.DS4i:
                    case DeepSleepState.DS5:
                        return true;
                }
            }
            return false;
        }

        public SignalState GetExtendedSignalState(ExtendedSignals extendedSignal)
        {
            lock (_lock)
            {
                // Reading the signals under _lock keeps this read from interleaving with other
                // locked driver work.
                return GetExtendedSignalState(GetPlatformSignals(), extendedSignal);
            }
        }

        /// <summary>
        /// An index past the signal array reads as On, as a set bit does.
        /// </summary>
        public SignalState GetExtendedSignalState(BitArray platformSignals, ExtendedSignals extendedSignal)
        {
            // The enum value is used as the bit index. With a 3-bit array, an enum value of 5
            // gives 3 <= 5, so the result is On without indexing; inside the array, a set bit is
            // On and a clear bit is Off.
            return (platformSignals.Count <= (int)extendedSignal || platformSignals[(int)extendedSignal]) ? SignalState.On : SignalState.Off;
        }

        public void SetExtendedInputEnablementStatus(ExtendedSignals extendedSignals, EnablementStatus enablementStatus)
        {
            lock (_lock)
            {
                // The indexer adds a missing key or overwrites an existing one; it never throws
                // for a new key.
                _extendedSignalsStatus[extendedSignals] = enablementStatus;
            }
        }

        public EnablementStatus GetExtendedInputEnablementStatus(ExtendedSignals extendedSignals)
        {
            lock (_lock)
            {
                EnablementStatus status;
                // Only a key that was never set falls back to Disable; the five preset inputs
                // always have an entry.
                return _extendedSignalsStatus.TryGetValue(extendedSignals, out status) ? status : EnablementStatus.Disable;
            }
        }

        public List<APSConfiguration.Parameter> GetConfigurationParameters()
        {
            return _configurationParameters;
        }

        /// <summary>
        /// The configuration is rebuilt from the new parameter list; only ConfigureAPS reloads the
        /// signal mapping.
        /// </summary>
        public void SetConfigurationParameters(List<APSConfiguration.Parameter> parameters)
        {
            lock (_lock)
            {
                // The list is stored before the configuration is built from it, so both fields
                // describe the same parameters. The signal mapping loaded earlier stays in use
                // until ConfigureAPS runs again.
                _configurationParameters = parameters;
                _apsConfiguration = new APSConfiguration(_configurationParameters);
            }
        }

        public string[] GetRequiredSignalMappingFilesFullNames(APSConfiguration apsConfiguration)
        {
            // TTK2 needs exactly one mapping file, the one ConfigurationUtils names for this
            // configuration and driver.
            return new[] { ConfigurationUtils.GetFileFullName(apsConfiguration, this) };
        }

        /// <summary>
        /// TTK2 has no connectors.
        /// </summary>
        public bool IsConnectorEnabled(APSConnector connector)
        {
            // This returns false for every connector, while ConnectConnector, DisconnectConnector
            // and IsConnectorSet throw; code that checks here first never reaches those throws.
            return false;
        }

        public State<T> RegisterStateChangeEvent<T>(StateChangeEventHandler<T> stateChangeHandler) where T : struct
        {
            throw new NotSupportedException(NOT_SUPPORTED_MESSAGE);
        }

        public void UnregisterStateChangeEvent<T>(StateChangeEventHandler<T> stateChangeHandler) where T : struct
        {
            throw new NotSupportedException(NOT_SUPPORTED_MESSAGE);
        }

        public PowerSource GetPowerSource(uint relaysBytes)
        {
            throw new NotSupportedException(NOT_SUPPORTED_MESSAGE);
        }

        public uint GetCurrentAPSRelayBits()
        {
            throw new NotSupportedException(NOT_SUPPORTED_MESSAGE);
        }

        public void ConnectConnector(APSConnector connector)
        {
            throw new NotSupportedException(NOT_SUPPORTED_MESSAGE);
        }

        public void DisconnectConnector(APSConnector connector)
        {
            throw new NotSupportedException(NOT_SUPPORTED_MESSAGE);
        }

        public bool IsConnectorSet(APSConnector apsConnector)
        {
            throw new NotSupportedException(NOT_SUPPORTED_MESSAGE);
        }

        public bool IsConnectorSet(APSConnector apsConnector, uint relaysOut)
        {
            throw new NotSupportedException(NOT_SUPPORTED_MESSAGE);
        }

        public void SetLeds(uint ledData)
        {
            throw new NotSupportedException(NOT_SUPPORTED_MESSAGE);
        }

        public void UpdateLeds(BitArray platformSignals)
        {
            throw new NotSupportedException(NOT_SUPPORTED_MESSAGE);
        }

        public int ReadPort80()
        {
            throw new NotSupportedException(NOT_SUPPORTED_MESSAGE);
        }

        public int ReadMddd()
        {
            throw new NotSupportedException(NOT_SUPPORTED_MESSAGE);
        }

        public string GetCodeVersion()
        {
            throw new NotSupportedException(NOT_SUPPORTED_MESSAGE);
        }

        public IKbeDriver GetKbeDriver()
        {
            throw new NotSupportedException(NOT_SUPPORTED_MESSAGE);
        }

        public ISpiDriver GetSpiDriver()
        {
            throw new NotSupportedException(NOT_SUPPORTED_MESSAGE);
        }
    }
}

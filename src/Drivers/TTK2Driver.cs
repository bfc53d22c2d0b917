/*
 * Controls a TTK2 power-control unit through a PowerControlState object and a USB switch, and
 * turns the unit's raw signal bits into platform states with a signal mapping table. The
 * constructor creates the hardware objects. The mapping table exists only after ConfigureAPS loads
 * it from a file resolved from the configuration, so the state queries depend on that call coming
 * first. Signals are always read through an all-true eight-bit mask, and several reads and table
 * swaps are serialized on one lock object.
 */
#region Using
using System;
using System.Collections;

using APSCommon.General;
using APSCommon.Utils;

using APSCommonUtils.Interfaces;

using Intel.SSR.Data.PlatformObject;

using PowerDataStructure;
using StateSignalMapping;

#endregion

namespace APSCommon.Drivers
{
    [Serializable]
    [Driver(EnumName="TTK2", Description = "Intel® TTK2 SW")]
    public partial class TTK2Driver : IAPSDriver, IDeviceComponent
    {
        #region Fields
        /// <summary>
        /// the driver name
        /// </summary>
        private const string TTK2_DRIVER_NAME = "Intel® TTK2";

        /// <summary>
        /// Replaced by the configuration passed to ConfigureAPS. InitializeComponent creates a
        /// default one.
        /// </summary>
        private APSConfiguration _apsConfiguration;

        /// <summary>
        /// Available control interface to APS State
        /// </summary>
        private PowerControlState _pwrCtrlStateObj;

        /// <summary>
        /// Routes the switch to USB output 1 or 2.
        /// </summary>
        private UsbSwitch _usbSwitchControl;

        /// <summary>
        /// Machine State Signal Mapping
        /// </summary>
        private PlatformSignalMapping _platformSignalMapping;


        /// <summary>
        /// Sync access for thread safety:
        /// </summary>
        private readonly object _lock = new object(); 
        /// <summary>
        /// All eight bits are set, so GetSignalArray is asked for every signal.
        /// </summary>
        private readonly System.Collections.BitArray _signalMask = new BitArray(new bool[]{true,true,true,true, true, true, true, true});
        #endregion

        #region Ctors
        public TTK2Driver()
        {
            // This creates the power-control, configuration and USB switch objects. The signal
            // mapping stays null until ConfigureAPS runs.
            InitializeComponent();
        }
        #endregion Ctors
        #region IOOperations
        public void ClearCmos()
        {
            // Passes -1 for all four delays, the same value ShortPowerButton and ShortResetButton
            // pass in place of a delay.
            _pwrCtrlStateObj.ClearCmos(-1, -1, -1, -1);
        }
        public void ClearCmos(int delayAfterG3BeforeClosingJumper, int delayAfterConnectingPwr,
                              int delayAfterDisconnectingPwr, int delayAfterOpeningJumper)
        {
            _pwrCtrlStateObj.ClearCmos(delayAfterG3BeforeClosingJumper, delayAfterConnectingPwr, delayAfterDisconnectingPwr, delayAfterOpeningJumper);
        }
        public PowerSource GetPowerSource()
        {
            return _pwrCtrlStateObj.GetPowerSource();
        }
        #endregion IOOperations
        #region IAPSDriver Members
        public DeepSleepState GetDeepSleepState(BitArray platformSignals)
        {
            lock(_lock)
            {
                // The lock keeps a ConfigureAPS call from swapping the mapping table during the
                // lookup.
                return _platformSignalMapping.GetState<DeepSleepState>(platformSignals);
            }
        }

        #region StateSignalMapping.PlatformSignalMapping
        public DeepSleepState GetDeepSleepState()
        {
            lock (_lock)
            {
                return _platformSignalMapping.GetState<DeepSleepState>(GetPlatformSignals());
            }
        }

        /// <summary>
        /// Reads the signals and maps them in one call, without taking _lock.
        /// </summary>
        public T GetState<T>() where T : struct
        {
            return _platformSignalMapping.GetState<T>(GetPlatformSignals());
        }

        public T GetState<T>(BitArray signalArray) where T : struct
        {
            return _platformSignalMapping.GetState<T>(signalArray);
        }

        public SystemState GetSystemState()
        {
            lock (_lock)
            {
                // The read and the mapping happen under one lock, so both use the same table.
                return GetSystemState(_pwrCtrlStateObj.GetSignalArray(_signalMask));
            }
        }

        public MeState GetMeState()
        {
            lock (_lock)
            {
                return GetMeState(_pwrCtrlStateObj.GetSignalArray(_signalMask));
            }
        }


        

        public SystemState GetSystemState(BitArray platformSignals)
        {
            return _platformSignalMapping.GetState<SystemState>(platformSignals);
        }

        public MeState GetMeState(BitArray platformSignals)
        {
            return _platformSignalMapping.GetState<MeState>(platformSignals);
        }

        #endregion StateSignalMapping.PlatformSignalMapping
        public void CloseComponent()
        {
            _pwrCtrlStateObj.CloseInterface();
        }

        public void ConfigureAPS(APSConfiguration configuration)
        {
            lock (_lock)
            {
                _apsConfiguration = configuration;
                try
                {
                    // The mapping file path is built from the new configuration and this driver.
                    // Any load failure is rethrown as SignalMappingLoadException, with the
                    // original as the inner exception.
                    _platformSignalMapping = XmlTableLoader.LoadMappingTable(ConfigurationUtils.GetFileFullName(_apsConfiguration,this));
                }
                catch (Exception ex)
                {
                    throw new SignalMappingLoadException(ex);
                }
                
            }
        }

        public BitArray GetPlatformSignals()
        {
            return _pwrCtrlStateObj.GetSignalArray(_signalMask);
        }

        public bool InitializeComponent()
        {

            try
            {
                _pwrCtrlStateObj = new PowerControlState();
                _apsConfiguration = new APSConfiguration();

                _usbSwitchControl = new UsbSwitch();

                
                
                return true;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Reads the current signals and maps them, then compares the result with the requested
        /// state.
        /// </summary>
        public bool IsSystemInState(SystemState state)
        {
            return GetSystemState() == state;
        }

        public void PowerButton(int delayInMs)
        {
            _pwrCtrlStateObj.PushReleasePower(delayInMs);
        }


        public void ResetButton(int delayInMs)
        {
            _pwrCtrlStateObj.PushReleaseReset(delayInMs);
        }

        public void SetPowerSource(PowerDataStructure.PowerSource source)
        {
            _pwrCtrlStateObj.SetPowerSource(source);
        }

        public void ShortPowerButton()
        {
            _pwrCtrlStateObj.PushReleasePower(-1);
        }

        public void ShortResetButton()
        {
            _pwrCtrlStateObj.PushReleaseReset(-1);
        }

        public void UnconditionalPowerDown()
        {
            _pwrCtrlStateObj.UnconditionalPowerDown();
        }

        #region Non IAPSDriver implemented members

        public UsbSwitchOut GetActiveUsbSwitchOut()
        {
            return _usbSwitchControl.GetActiveUSB();
        }

        public void SetActiveUsbSwitchOut(UsbSwitchOut usbSwitchOut)
        {
            // Out1 selects USB1. Every other value selects USB2.
            if (usbSwitchOut.Equals(UsbSwitchOut.Out1))
            {
                _usbSwitchControl.RedirectToUSB1();
            }
            else
            {
                _usbSwitchControl.RedirectToUSB2();
            }
            
        }

        public string GetDriverName()
        {
            return TTK2_DRIVER_NAME;
        }
        #endregion Non IAPSDriver implemented members
        #endregion IAPSDriver Members
    
    }
}

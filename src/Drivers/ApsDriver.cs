/*
 * Abstract base for power-switch hardware drivers; deriving from MarshalByRefObject lets it be
 * used by reference across application domains. It holds an APSConfiguration whose hold times turn
 * the fixed button actions (short power, unconditional power-down, short reset) into calls to the
 * abstract PowerButton and ResetButton with a duration in milliseconds. System and ME state
 * queries all go through the abstract GetState<T>, which either reads the device or decodes a
 * BitArray of platform signals the caller already holds. Subclasses supply every device operation;
 * this class adds only the configuration, a custom device name and the extended-signal bit test.
 */
using APSCommon.General;
using APSCommonUtils.Interfaces;
using PowerDataStructure;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace APSCommon.Drivers
{
    public abstract class ApsDriver : MarshalByRefObject, IAPSDriver, IDeviceComponent
    {
        /// <summary>
        /// ConfigureAPS replaces this whole object. The button helpers read their hold times from
        /// whatever it holds at call time, so a null here makes them throw.
        /// </summary>
        protected APSConfiguration ApsConfiguration;

        /// <summary>
        /// Starts with a default configuration so the button helpers work before ConfigureAPS is
        /// called.
        /// </summary>
        protected ApsDriver()
        {
            ApsConfiguration = new APSConfiguration();
        }
        public void ConfigureAPS(APSConfiguration configuration)
        {
            ApsConfiguration = configuration;
        }

        public SystemState GetSystemState()
        {
            return GetState<SystemState>();
        }

        /// <summary>
        /// Decodes the state from a signal snapshot passed in, so one GetPlatformSignals result can
        /// serve several queries.
        /// </summary>
        public SystemState GetSystemState(BitArray platformSignals)
        {
            return GetState<SystemState>(platformSignals);
        }

        /// <summary>
        /// Makes a fresh GetState read on every call, so two calls can disagree if the platform
        /// changes in between.
        /// </summary>
        public bool IsSystemInState(SystemState state)
        {
            return GetState<SystemState>() == state;
        }

        public MeState GetMeState()
        {
            return GetState<MeState>();
        }

        public MeState GetMeState(BitArray platformSignals)
        {
            return GetState<MeState>(platformSignals);
        }

        /// <summary>
        /// Uses the same PowerButton as ShortPowerButton and differs only in which configured hold
        /// time it passes.
        /// </summary>
        public void UnconditionalPowerDown()
        {
            PowerButton(ApsConfiguration.UnconditionalPowerHoldTime);
        }

        public void ShortResetButton()
        {
            ResetButton(ApsConfiguration.ShortResetHoldTime);
        }

        public abstract T GetState<T>() where T : struct;
        public abstract bool InitializeComponent();
        public abstract void CloseComponent();

        public abstract bool InitializeComponent(string deviceId);
        public abstract bool IsConnected();

        /// <summary>
        /// Empty until SetDeviceName is called, and stored and returned exactly as given.
        /// </summary>
        protected string _deviceCustomName = string.Empty;

        public void SetDeviceName(string deviceName)
        {
            _deviceCustomName = deviceName;

        }
        public string GetDeviceName()
        {
            return _deviceCustomName;
        }

        public abstract T GetState<T>(BitArray signalArray) where T : struct;

        public void ShortPowerButton()
        {
            PowerButton(ApsConfiguration.ShortPowerHoldTime);
        }

        /// <summary>
        /// The enum value is the bit index. An index past the end of the array reads as On, and so
        /// does a set bit. With 8 signals, index 10 gives On, and index 3 gives On only if bit 3 is
        /// set. A null array throws.
        /// </summary>
        public SignalState GetExtendedSignalState(BitArray platformSignals, ExtendedSignals extendedSignal)
        {
            if (platformSignals.Count <= (int)extendedSignal || platformSignals[(int)extendedSignal])
            {
                return SignalState.On;
            }
            return SignalState.Off;
        }

        public abstract State<T> RegisterStateChangeEvent<T>(StateChangeEventHandler<T> stateChangeHandler)
            where T : struct;

        public abstract void UnregisterStateChangeEvent<T>(StateChangeEventHandler<T> stateChangeHandler)
            where T : struct;

        public abstract string[] GetConnectedDevices();

        public abstract BitArray GetPlatformSignals();

        public abstract bool IsSystemInDeepSleep(BitArray platformSignals);
        public abstract DeepSleepState GetDeepSleepState();
        public abstract DeepSleepState GetDeepSleepState(BitArray platformSignals);

        public abstract SignalState GetExtendedSignalState(ExtendedSignals extendedSignal);

        public abstract void PowerButton(int delayInMs);

        public abstract void ResetButton(int delayInMs);

        public abstract void SetPowerSource(PowerSource source);

        public abstract PowerSource GetPowerSource();

        public abstract PowerSource GetPowerSource(uint relaysBytes);

        public abstract int ReadPort80();

        public abstract int ReadMddd();

        public abstract void ClearCmos();

        public abstract void ClearCmos(int delayAfterG3BeforeClosingJumper,
            int delayAfterConnectingPwr, int delayAfterDisconnectingPwr, int delayAfterOpeningJumper);

        public abstract void ConnectConnector(APSConnector connector);

        public abstract void DisconnectConnector(APSConnector connector);

        public abstract bool IsConnectorEnabled(APSConnector connector);

        public abstract bool IsConnectorSet(APSConnector apsConnector);

        public abstract bool IsConnectorSet(APSConnector apsConnector, uint relaysOut);

        public abstract void SetActiveUsbSwitchOut(UsbSwitchOut usbSwitchOut);

        public abstract UsbSwitchOut GetActiveUsbSwitchOut();

        public abstract void SetExtendedInputEnablementStatus(
            ExtendedSignals extendedSignals, EnablementStatus enablementStatus);

        public abstract EnablementStatus
            GetExtendedInputEnablementStatus(ExtendedSignals extendedSignals);

        public abstract string GetDriverName();

        public abstract List<APSConfiguration.Parameter> GetConfigurationParameters();

        public abstract void SetConfigurationParameters(
            List<APSConfiguration.Parameter> parameters);

        public abstract string[] GetRequiredSignalMappingFilesFullNames(APSConfiguration apsConfiguration);

        public abstract uint GetCurrentAPSRelayBits();

        public abstract string GetCodeVersion();

        public abstract void SetLeds(uint ledData);

        public abstract void UpdateLeds(BitArray platformSignals);

        public abstract IKbeDriver GetKbeDriver();



        public abstract ISpiDriver GetSpiDriver();
    }
}

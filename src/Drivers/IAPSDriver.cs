/*
 * Declares a callback type for state changes and the contract for a device driver. The driver
 * reads platform state, presses the power and reset buttons, chooses the power source, switches
 * connectors and the USB switch, clears CMOS, sets LEDs and configuration, and hands out
 * keyboard-emulator and SPI sub-drivers. Many queries come in pairs: one overload takes no input,
 * and the other decodes a BitArray of platform signals or a relay word the caller already holds.
 */
using System.Collections;
using System.Collections.Generic;
using System.Management;
using System.Windows.Forms;
using APSCommon.General;
using APSCommon.Utils;
using APSCommonUtils.Interfaces;
using PowerDataStructure;



#pragma warning disable 1591 // missing XML comment for publicly visible type or member

namespace APSCommon.Drivers
{
    #region EventHandlers
    /// <summary>
    /// Receives the name of the changed state together with its State&lt;T&gt; value, where T is
    /// the type argument used when registering.
    /// </summary>
    public delegate void StateChangeEventHandler<T>(string stateName, State<T> stateValue); 
    #endregion

    public interface IAPSDriver : IDeviceComponent
    {
	    T GetState<T>(BitArray signalArray) where T : struct;
		T GetState<T>() where T : struct;
		/// <summary>
		/// T must be a value type and sets the handler's delegate type; the call also hands back a
		/// State&lt;T&gt;.
		/// </summary>
		State<T> RegisterStateChangeEvent<T>(StateChangeEventHandler<T> stateChangeHandler) where T : struct;
		/// <summary>
		/// StateChangeEventHandler&lt;T&gt; with a different T is a different delegate type, so T
		/// here has to match the registration.
		/// </summary>
		void UnregisterStateChangeEvent<T>(StateChangeEventHandler<T> stateChangeHandler) where T : struct;
	    string[] GetConnectedDevices();
		SystemState GetSystemState();
		/// <summary>
		/// Passing one snapshot from GetPlatformSignals to this and the other BitArray overloads
		/// decodes several states from the same reading.
		/// </summary>
		SystemState GetSystemState(BitArray platformSignals);
	    BitArray GetPlatformSignals();
		bool IsSystemInDeepSleep(BitArray platformSignals);
		bool IsSystemInState(SystemState state);
		MeState GetMeState();
		MeState GetMeState(BitArray platformSignals);
	    DeepSleepState GetDeepSleepState();
		DeepSleepState GetDeepSleepState(BitArray platformSignals);
	    SignalState GetExtendedSignalState(ExtendedSignals extendedSignal);
		SignalState GetExtendedSignalState(BitArray platformSignals, ExtendedSignals extendedSignal);
	    void PowerButton(int delayInMs);
	    void ShortPowerButton();
	    void UnconditionalPowerDown();
	    void ResetButton(int delayInMs);
	    void ShortResetButton();
	    void SetPowerSource(PowerSource source);
        PowerSource GetPowerSource();
		PowerSource GetPowerSource(uint relaysBytes);
        int ReadPort80();
        int ReadMddd();
        void ClearCmos();
        void ClearCmos(int delayAfterG3BeforeClosingJumper, int delayAfterConnectingPwr,
                       int delayAfterDisconnectingPwr,
                       int delayAfterOpeningJumper);
		void ConnectConnector(APSConnector connector);
		void DisconnectConnector(APSConnector connector);
	    bool IsConnectorEnabled(APSConnector connector);
		bool IsConnectorSet(APSConnector apsConnector);
		/// <summary>
		/// Tests the connector against the relay word passed as relaysOut, such as one from
		/// GetCurrentAPSRelayBits.
		/// </summary>
		bool IsConnectorSet(APSConnector apsConnector, uint relaysOut);
        void SetActiveUsbSwitchOut(UsbSwitchOut usbSwitchOut);
	    UsbSwitchOut GetActiveUsbSwitchOut();
		void SetExtendedInputEnablementStatus(ExtendedSignals extendedSignals,EnablementStatus enablementStatus);
		EnablementStatus GetExtendedInputEnablementStatus(ExtendedSignals extendedSignals);
	    string GetDriverName();
        List<APSConfiguration.Parameter> GetConfigurationParameters();
        void SetConfigurationParameters(List<APSConfiguration.Parameter> parameters);
        void ConfigureAPS(APSConfiguration configuration);
        string[] GetRequiredSignalMappingFilesFullNames(APSConfiguration apsConfiguration);
        uint GetCurrentAPSRelayBits();
        string GetCodeVersion();
	    void SetDeviceName(string deviceName);
	    string GetDeviceName();
		void SetLeds(uint ledData);
		void UpdateLeds(BitArray platformSignals);
		IKbeDriver GetKbeDriver();
		ISpiDriver GetSpiDriver();
    }
}


#pragma warning restore 1591

/*
 * Drives an APS 3 power-control board through a service connection. Each operation builds one or
 * more USB commands, queues them on a fresh ServiceConnectionMngr and runs them in one
 * ExecuteAllCommands batch. Relay changes follow a read-modify-write pattern:
 * GetCurrentAPSRelayBits refreshes the shared _relayOut word from the device, helpers set or clear
 * bits in it, and the word is copied into each queued write. Platform signals read from the board
 * are resolved into system, MeState, deep-sleep and extended-signal states through a
 * PlatformSignalMapping, which exists only after ConfigureAPS. InitializeComponent must follow
 * ConfigureAPS, because it reads the firmware version that selects the relay-write opcode and
 * caches the version bytes that IsConnectorEnabled needs.
 */
using System;
using System.ComponentModel;
using System.Management;
using System.Collections;
using System.Collections.Generic;
using System.ServiceModel;
using System.Text;
using log4net;
using APSCommon.General;
using APSCommon.Utils;
using APSCommonUtils;
using APSCommonUtils.Interfaces;
using PowerDataStructure;
using log4net.ObjectRenderer;
using StateSignalMapping;

namespace APSCommon.Drivers
{
    /// <summary>
    /// Represents Intel® APS version 3.0 of the device.
    /// </summary>
    [Serializable]
    [Driver(EnumName = "APS3", Description = "Intel® APS 3.0")]
    public class APS3Driver : MarshalByRefObject, IAPSDriver, IDeviceComponent
    {
        /// <summary>
        /// Set by InitializeComponent(string) and used as the target of every USB and delay
        /// command. Until that call it holds the default null.
        /// </summary>
        private string _deviceId;
        /// <summary>
        /// Version bytes cached by ReadFpgaCodeVersion after reversal. IsConnectorEnabled throws
        /// while this is unset, so a successful InitializeComponent must come first.
        /// </summary>
        private byte[] _deviceFpgaVersion;
        /// <summary>
        /// Local mirror of the 32-bit relay output word. Relay operations first reload it from the
        /// device with GetCurrentAPSRelayBits, so that only the intended bits change. They then
        /// edit it with SetRelayOutBits or ClearRelayOutBits before queuing a write.
        /// </summary>
        private UInt32 _relayOut;
        /// <summary>
        /// Opcode for relay writes, chosen by SetWriteRelayOpCode from the firmware version. It
        /// stays 0 until that runs.
        /// </summary>
        private byte _writeRelayCommandOpCode;
        /// <summary>
        /// Supplies the hold times and delays for the button and CMOS helpers, and the inputs for
        /// locating the signal mapping file. ConfigureAPS and SetConfigurationParameters replace
        /// it.
        /// </summary>
        APSConfiguration _configuration;
        /// <summary>
        /// Parameter descriptors handed out by GetConfigurationParameters. The list starts with the
        /// single entry added by InitConfigurationParameters.
        /// </summary>
        List<APSConfiguration.Parameter> _configurationParameters;
        /// <summary>
        /// Per-signal enable flags that UpdateLeds checks before an extended input may light its
        /// LED. Signals missing from the dictionary read as Disable.
        /// </summary>
        Dictionary<ExtendedSignals, EnablementStatus> _extendedSignalsStatus;
        /// <summary>
        /// Platform specific state maps.
        /// </summary>
        PlatformSignalMapping _platformSignalMapping;
        /// <summary>
        /// Guards the shared fields and serialises device traffic. Monitor locks are re-entrant, so
        /// locked public methods that call other locked methods on the same thread do not deadlock.
        /// </summary>
        private readonly object _lock;

        private static readonly ILog _logger = LogManager.GetLogger(typeof(APS3Driver));

        #region Led Enums

        /// <summary>
        /// Member order is the LED bit position: Me is bit 0, S0 is bit 1, and so on up to Inex5 at
        /// bit 9, giving the ten bits SetLeds accepts. Example: S3 and Inex2 lit gives
        /// (1&lt;&lt;2)|(1&lt;&lt;6) = 0x44.
        /// </summary>
        enum Leds
        {
            Me,
            S0,
            S3,
            S4,
            S5,
            DeepSleep,
            Inex2,
            Inex3,
            Inex4,
            Inex5
        }

        #endregion
        
        #region Constants

        // Due to FW change that causes A0 and A1 bits to be shitched for WriteRelays command in 0.0.39 (and upwards) opcode must be changed from 0 to 8.
        private const string OPCODE_BRANCH_VERSION = "0.0.39";
        /// <summary>
        /// Commands sent to the write endpoint use opcodes below 0x80. Commands sent to the read
        /// endpoint use 0x80 and above.
        /// </summary>
        private const byte WRITE_RELAYS_COMMAND_OPCODE = 0;
        private const byte WRITE_LEDS_COMMAND_OPCODE = 1;
        private const byte USB_SWITCH_COMMAND_OPCODE = 2;
        private const byte READ_RELAY_COMMAND_OPCODE = 0x80;
        private const byte READ_SIGNALS_COMMAND_OPCODE = 0x81;
        private const byte READ_ACTIVE_USB_OUT_COMMAND_OPCODE = 0x82;
        private const byte READ_MDDD_COMMAND_OPCODE = 0x83;
        private const byte READ_PORT80_COMMAND_OPCODE = 0x84;
        private const byte READ_VERSION_COMMAND_OPCODE = 0x85;
        /// <summary>
        /// Ten LED bits make 0x3FF the largest mask. SetLeds throws for anything above it.
        /// </summary>
        private const uint MAX_LED_DATA_VALUE = 0x3FF; //1023 
        private const byte ME_SIGNAL_BIT_INDEX = 4;
        /// <summary>
        /// Returned unchanged by GetDriverName.
        /// </summary>
        private const string APS3_DRIVER_NAME = "Intel® APS v3";
        /// <summary>
        /// Name passed to VerificationUtils.DriverStatus when initialization fails.
        /// </summary>
        private const string APS_DRIVER_MISSING_NAME = "Intel(R)APS";
        /// <summary>
        /// Name passed to VerificationUtils.ServiceStatus when initialization fails.
        /// </summary>
        private const string APS_SERVICE_NAME = "Intel(R) APS Service";

        #endregion

        #region Available relay bits

        /// <summary>
        /// Bit mask values for individual relay commands.
        /// </summary>
        [FlagsAttribute]
        private enum RelayOutBits : int
        {
            /// <summary>
            /// Bit order runs opposite to the numbering: Ex19 is bit 0 and Ex1 is bit 18. Members
            /// are matched case-insensitively against APSConnector names with Enum.Parse, so a
            /// connector has a relay only if a member of the same name exists. For example, Ex5
            /// parses to 1&lt;&lt;14 = 0x4000.
            /// </summary>
            Ex19 = (1 << 0),
            Ex18 = (1 << 1),
            Ex17 = (1 << 2),
            Ex16 = (1 << 3),
            Ex15 = (1 << 4),
            Ex14 = (1 << 5),
            Ex13 = (1 << 6),
            Ex12 = (1 << 7),
            Ex11 = (1 << 8),
            Ex10 = (1 << 9),
            Ex9 = (1 << 10),
            Ex8 = (1 << 11),
            Ex7 = (1 << 12),
            Ex6 = (1 << 13),
            Ex5 = (1 << 14),
            Ex4 = (1 << 15),
            Ex3 = (1 << 16),
            Ex2 = (1 << 17),
            Ex1 = (1 << 18),
            /// <summary>
            /// Cmos is bit 19 (0x80000), Rst is bit 20 and Pwr is bit 21. ClearCmos, ResetButton
            /// and PowerButton pulse these.
            /// </summary>
            Cmos = (1 << 19),
            Rst = (1 << 20),
            Pwr = (1 << 21),
            /// <summary>
            /// These two bits disconnect a supply when set, so a cleared bit means that supply is
            /// connected. GetPowerSource decodes them this way, and AcOnly, BatteryOnly, AcDc and
            /// NoPower write them.
            /// </summary>
            DisconnectAc = (1 << 22),
            DisconnectDc = (1 << 23),
        }

        #endregion

        #region Construction

        /// <summary>
        /// Constructor.
        /// </summary>
        public APS3Driver()
        {
            // Created first because the locked setter called by InitExtendedInputStatus, and every
            // later locked method, depend on it.
            _lock = new object();
            InitConfigurationParameters();
            lock (_lock)
            {
                // Starts with a default configuration, so hold times are available before
                // ConfigureAPS is called.
                _configuration = new APSConfiguration();
            }

            // InitializeComponent returns false while this is null. The state queries that
            // dereference it fail until ConfigureAPS loads a table.
            _platformSignalMapping = null; // Should be initialized on ConfigureAPS
            // All five extended inputs start enabled.
            InitExtendedInputStatus();
        }

        private void SetWriteRelayOpCode()
        {
            // GetCodeVersion reads the version from the device and caches its bytes as a side
            // effect. The Version constructor accepts only two to four dot-separated numeric
            // parts, so any other byte count throws here, and InitializeComponent catches it.
            Version fpgaVersion = new Version(GetCodeVersion());
            Version opcodeBranchVersion = new Version(OPCODE_BRANCH_VERSION);

            // Version 0.0.39 and every later version get the changed opcode.
            bool useChangedOpcode = fpgaVersion >= opcodeBranchVersion;

            if (useChangedOpcode)
            {
                // 0 | 8 gives 8. Example: version bytes 0,0,40 compare as 0.0.40 >= 0.0.39 and
                // select 8, while 0,0,38 keeps 0.
                _writeRelayCommandOpCode = WRITE_RELAYS_COMMAND_OPCODE | 8;
            }
            else
            {
                _writeRelayCommandOpCode = WRITE_RELAYS_COMMAND_OPCODE;
            }
        }

        /// <summary>
        /// Registers one parameter, named after the runtime type of a default configuration's
        /// PlatformType and carrying that type, so callers know which value to supply.
        /// </summary>
        private void InitConfigurationParameters()
        {
            _configurationParameters = new List<APSConfiguration.Parameter>();
            var apsConfiguration = new APSConfiguration();
            var platformTypeParameterType = apsConfiguration.PlatformType.GetType();
            _configurationParameters.Add(new APSConfiguration.Parameter(platformTypeParameterType.Name, platformTypeParameterType));
        }

        /// <summary>
        /// Rebuilds the dictionary and enables Inex1 through Inex5 through the locked setter, so
        /// _lock must already exist.
        /// </summary>
        private void InitExtendedInputStatus()
        {
            _extendedSignalsStatus = new Dictionary<ExtendedSignals, EnablementStatus>();
            SetExtendedInputEnablementStatus(ExtendedSignals.Inex1, EnablementStatus.Enable);
            SetExtendedInputEnablementStatus(ExtendedSignals.Inex2, EnablementStatus.Enable);
            SetExtendedInputEnablementStatus(ExtendedSignals.Inex3, EnablementStatus.Enable);
            SetExtendedInputEnablementStatus(ExtendedSignals.Inex4, EnablementStatus.Enable);
            SetExtendedInputEnablementStatus(ExtendedSignals.Inex5, EnablementStatus.Enable);
        }

        #endregion

        #region Public Methods


        /// <summary>
        /// Refuses to run before ConfigureAPS, then stores the id and reads the firmware version to
        /// pick the relay-write opcode. If the read fails with an inner exception of exact type
        /// ApplicationException whose message contains "IO error", it retries once. Any other
        /// failure, or a failed retry, reaches VerifyDriverInstalledAndServiceRunning, which throws
        /// an APSException in every path. An unreadable device therefore surfaces as an exception,
        /// not as false.
        /// </summary>
        public bool InitializeComponent(string deviceId)
        {
            if (_platformSignalMapping == null)
            {
                _logger.Info("Can't initialize unconfigure device");
                return false;
            }
            _deviceId = deviceId;
            try
            {
                SetWriteRelayOpCode();
                return true;
            }
            catch (Exception e)
            {
                if (e.InnerException != null)
                {
                    if (e.InnerException.GetType() == typeof(ApplicationException))
                    {
                        if (e.InnerException.Message.Contains("IO error"))
                        {
                            try
                            {
                                SetWriteRelayOpCode();
                                return true;
                            }
                            catch (Exception exx)
                            {
                                _logger.Error("Failed to initialize Aps3. ", exx);
                            }
                        }
                    }
                }
                VerifyDriverInstalledAndServiceRunning();
                return false;
            }

        }

        /// <summary>
        /// State-change events are not offered by this driver; both registration methods throw
        /// NotSupportedException.
        /// </summary>
        public State<T> RegisterStateChangeEvent<T>(StateChangeEventHandler<T> stateChangeHandler) where T : struct
        {
            throw new NotSupportedException();
        }

        public void UnregisterStateChangeEvent<T>(StateChangeEventHandler<T> stateChangeHandler) where T : struct
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Gets a list of connected IAPS names. 
        /// </summary>
        /// <returns>String array containing IAPS names.</returns>
        public string[] GetConnectedDevices()
        {
            IFTCWrappersFacade wrapper;
            var errorMessage = string.Empty;
            // Uses the static connection helper instead of a per-call command queue. Any failure
            // is logged and yields an empty array rather than an exception.
            if (!ServiceConnectionMngr.CreateConnection(out wrapper))
            {
                _logger.Error("Failed to create connection with the service.");
                return new string[] { };
            }
            
            string[] devices;
            if (wrapper.GetConnectedDevicesFullName(out devices, ref errorMessage) !=
                ServiceCommandStatus.Success)
            {
                // Once a connection has been opened, it is closed on both the failure path and the
                // success path.
                ServiceConnectionMngr.CloseConnection();
                _logger.Error(errorMessage);
                return new string[] { };
            }
            ServiceConnectionMngr.CloseConnection();
            
            return devices;
        }

        /// <summary>
        /// Re-initializes with the id stored by the last InitializeComponent(string) call.
        /// </summary>
        public bool InitializeComponent()
        {
            return InitializeComponent(_deviceId);
        }

        /// <summary>
        /// Sets the device name.
        /// </summary>
        /// <param name="deviceName">Name to set. Cannot be empty string.</param>
        /// <exception cref="System.ArgumentException">The name provided is empty string.</exception>
        public void SetDeviceName(string deviceName)
        {
            ASCIIEncoding enc = new ASCIIEncoding();
            var connectionManager = new ServiceConnectionMngr();
            // The trailing null byte terminates the name on the device, and GetDeviceName cuts the
            // name there. ASCIIEncoding turns non-ASCII characters into '?'. Even an empty name
            // yields the single terminator byte. Example: "Lab1" becomes five bytes ending in 0.
            byte[] data = enc.GetBytes(deviceName + "\0");
            if ((data == null) || (data.Length < 1))
            {
                _logger.Error("Can't create USB Set Name command - convert device name");
                throw new Exception("Can't create USB Set Name command - convert device name");
            }
            connectionManager.ConnectionTimeOut = TimeSpan.FromMilliseconds(Constants.DEFAULT_SERVICE_OPERATION_TIMEOUT);
            // Sends the name as one data command on the device-name channel. Unlike the other
            // writers, this method does not take _lock.
            connectionManager.Add(USBCommand.CreateCommand(_deviceId, APSCommandType.Data, USBOptions.WriteDeviceName, (byte)0, data));
            connectionManager.ExecuteAllCommands(out data);
        }

        /// <summary>
        /// Gets the device name.
        /// </summary>
        /// <returns>Device name.</returns>
        public string GetDeviceName()
        {
            lock (_lock)
            {
                var connectionManager = new ServiceConnectionMngr();
                connectionManager.ConnectionTimeOut = TimeSpan.FromMilliseconds(Constants.DEFAULT_SERVICE_OPERATION_TIMEOUT);
                connectionManager.Add(USBCommand.CreateCommand(_deviceId, APSCommandType.Data, USBOptions.ReadDeviceName, 0x00, null));
                byte[] readBuffer;
                connectionManager.ExecuteAllCommands(out readBuffer);
                // The reply buffer may hold padding after the name, which the null-byte cut below
                // removes.
                var deviceName = new ASCIIEncoding().GetString(readBuffer);
                // An empty reply gives null.
                if (string.IsNullOrEmpty(deviceName))
                {
                    return null;

                }
                try
                {
                    // Example: "APS01\0\0" becomes "APS01". With no null byte, IndexOf returns -1
                    // and Substring throws; the catch logs the error and returns null.
                    deviceName = deviceName.Substring(0, deviceName.IndexOf('\0'));
                }
                catch (Exception ex)
                {
                    _logger.Error("Error getting device Name", ex);
                    return null;
                }
                return deviceName;
            }
        }
        /// <summary>
        /// Sets the leds according to the provided data.
        /// </summary>
        /// <param name="ledData">LED on/off data.</param>
        public void SetLeds(UInt32 ledData)
        {
            lock (_lock)
            {
                var connectionManager = new ServiceConnectionMngr();
                if (ledData > MAX_LED_DATA_VALUE)
                {
                    _logger.Error("LEDData must be less then 1023.");
                    throw new ArgumentException("LEDData must be less then 1023.");
                }

                connectionManager.ConnectionTimeOut = TimeSpan.FromMilliseconds(Constants.DEFAULT_SERVICE_OPERATION_TIMEOUT);
                // Sends the four bytes BitConverter produces for the mask, with the LED opcode.
                // Each set bit lights the LED at the matching Leds position.
                connectionManager.Add(USBCommand.CreateCommand(_deviceId, APSCommandType.Data, USBOptions.WriteEP, WRITE_LEDS_COMMAND_OPCODE, BitConverter.GetBytes(ledData))); 
                byte[] readBuffer;
                connectionManager.ExecuteAllCommands(out readBuffer);
            }
        }

        /// <summary>
        /// Close communication with Intel® APS device.
        /// </summary>
        public void CloseComponent()
        {
            //Do nothing.
        }

        /// <summary>
        /// Reads the raw signal bytes and wraps them in a BitArray. Bit i of the array is bit (i
        /// mod 8), least significant first, of byte i/8. The mapping tables and
        /// GetExtendedSignalState index it this way.
        /// </summary>
        public BitArray GetPlatformSignals()
        {
            lock (_lock)
            {
                var connectionManager = new ServiceConnectionMngr();
                byte[] signalArray;

                connectionManager.ConnectionTimeOut = TimeSpan.FromMilliseconds(Constants.DEFAULT_SERVICE_OPERATION_TIMEOUT);
                connectionManager.Add(USBCommand.CreateCommand(_deviceId, APSCommandType.Data, USBOptions.ReadEP, READ_SIGNALS_COMMAND_OPCODE, null));
                connectionManager.ExecuteAllCommands(out signalArray);
                return new BitArray(signalArray);
            }
        }

        /// <summary>
        /// Makes one device read per call. The overloads that take a BitArray let a caller resolve
        /// several states from a single read.
        /// </summary>
        public SystemState GetSystemState()
        {
            lock (_lock)
            {
                BitArray platformSignals = GetPlatformSignals();
                return GetSystemState(platformSignals);
            }
        }

        /// <summary>
        /// Returns false, rather than throwing, when the mapping cannot resolve a SystemState.
        /// </summary>
        public bool IsSystemInState(SystemState state)
        {
            lock (_lock)
            {
                BitArray platformSignals = GetPlatformSignals();
                return IsSystemInState(platformSignals, state);
            }
           
        }

        public MeState GetMeState()
        {
            lock (_lock)
            {
                BitArray platformSignals = GetPlatformSignals();
                return _platformSignalMapping.GetState<MeState>(platformSignals);
            }
        }

        /// <summary>
        /// Checks connectivity by re-running initialization. This reads the firmware version again
        /// and can throw instead of returning false.
        /// </summary>
        public bool IsConnected()
        {
            return InitializeComponent(_deviceId);
        }

        public T GetState<T>(BitArray signalArray) where T : struct
        {
            return _platformSignalMapping.GetState<T>(signalArray);
        }

        /// <summary>
        /// Same as the other state queries, but this one does not take _lock.
        /// </summary>
        public T GetState<T>() where T : struct
        {
            BitArray signalArray = GetPlatformSignals();
            return _platformSignalMapping.GetState<T>(signalArray);
        }

        public DeepSleepState GetDeepSleepState()
        {
            lock (_lock)
            {
                var signalArray = GetPlatformSignals();
                return _platformSignalMapping.GetState<DeepSleepState>(signalArray);
            }
        }

        public SignalState GetExtendedSignalState(ExtendedSignals extendedSignal)
        {
            lock (_lock)
            {
                BitArray signalArray = GetPlatformSignals();
                return GetExtendedSignalState(signalArray, extendedSignal);
            }
        }

        /// <summary>
        /// Simulates a button press. It reads the relays so other outputs keep their state, sets
        /// Pwr and queues a write, queues a device-side delay of delayInMs, clears Pwr and queues a
        /// second write. All three commands then run as one batch. Each write takes a new byte
        /// array from BitConverter when it is queued, so clearing the bit afterwards does not alter
        /// the first write.
        /// </summary>
        public void PowerButton(int delayInMs)
        {
            // Validation runs before the lock is taken and before any command is queued.
            APSConfiguration.VerifyDelay(delayInMs);
            lock (_lock)
            {
                GetCurrentAPSRelayBits();
                var connectionManager = new ServiceConnectionMngr();
                SetRelayOutBits(RelayOutBits.Pwr);

                // The timeout grows by the hold time so the batch is not cut off mid-press.
                // Example: a 500 ms press allows 500 ms plus the default operation timeout.
                connectionManager.ConnectionTimeOut = TimeSpan.FromMilliseconds(delayInMs + Constants.DEFAULT_SERVICE_OPERATION_TIMEOUT);
                connectionManager.Add(USBCommand.CreateCommand(_deviceId, APSCommandType.Data, USBOptions.WriteEP, _writeRelayCommandOpCode, BitConverter.GetBytes(_relayOut)));
                connectionManager.Add(new DelayCommand { APSId = _deviceId, CommandType = APSCommandType.Delay, MsDelay = delayInMs });
                // After this line, _relayOut already equals the state the device will have once
                // the batch finishes.
                ClearRelayOutBits(RelayOutBits.Pwr);
                connectionManager.Add(USBCommand.CreateCommand(_deviceId, APSCommandType.Data, USBOptions.WriteEP, _writeRelayCommandOpCode, BitConverter.GetBytes(_relayOut)));

                byte[] readBuffer;
                connectionManager.ExecuteAllCommands(out readBuffer);

            }
        }

        public void ShortPowerButton()
        {
            // Uses the configured short hold time. UnconditionalPowerDown goes through the same
            // path with the longer UnconditionalPowerHoldTime.
            PowerButton(_configuration.ShortPowerHoldTime);
        }

        public void UnconditionalPowerDown()
        {
            lock (_lock)
            {
                PowerButton(_configuration.UnconditionalPowerHoldTime);
            }
        }

        /// <summary>
        /// Same press-delay-release batch as PowerButton, but on the Rst relay, with the delay
        /// built by DelayCommand.CreateCommand.
        /// </summary>
        public void ResetButton(int delayInMs)
        {
            APSConfiguration.VerifyDelay(delayInMs);
            lock (_lock)
            {
                GetCurrentAPSRelayBits();
                var connectionManager = new ServiceConnectionMngr();
                SetRelayOutBits(RelayOutBits.Rst);

                connectionManager.ConnectionTimeOut = TimeSpan.FromMilliseconds(delayInMs + Constants.DEFAULT_SERVICE_OPERATION_TIMEOUT);
                connectionManager.Add(USBCommand.CreateCommand(_deviceId, APSCommandType.Data, USBOptions.WriteEP, _writeRelayCommandOpCode, BitConverter.GetBytes(_relayOut)));
                connectionManager.Add(DelayCommand.CreateCommand(_deviceId, APSCommandType.Delay, delayInMs));
                ClearRelayOutBits(RelayOutBits.Rst);
                connectionManager.Add(USBCommand.CreateCommand(_deviceId, APSCommandType.Data, USBOptions.WriteEP, _writeRelayCommandOpCode, BitConverter.GetBytes(_relayOut)));

                byte[] readBuffer;
                connectionManager.ExecuteAllCommands(out readBuffer);
            }
        }

        public void ShortResetButton()
        {
            lock (_lock)
            {
                ResetButton(_configuration.ShortResetHoldTime);
            }
        }

        /// <summary>
        /// Sets the power source.
        /// </summary>
        /// <param name="source">The source.</param>
        public void SetPowerSource(PowerSource source)
        {
            lock (_lock)
            {
                GetCurrentAPSRelayBits();

                byte[] readBuffer;
                var connectionManager = new ServiceConnectionMngr();

                // Each helper edits only the two disconnect bits, leaving connector, button and
                // CMOS bits as read. Any value other than the four listed cases throws before
                // anything is sent.
                switch (source)
                {
                    case PowerSource.ACOnly:
                        {
                            AcOnly();
                            break;
                        }
                    case PowerSource.DCOnly:
                        {
                            BatteryOnly();
                            break;
                        }

                    case PowerSource.AcDc:
                        {
                            AcDc();
                            break;
                        }

                    case PowerSource.NoPower:
                        {
                            NoPower();
                            break;
                        }

                    default:
                        _logger.Error(string.Format("Provided PowerSource ({0}) is not supported by this version of Intel® APS device.",
                                                        source));
                        throw new NotSupportedException(string.Format("Provided PowerSource ({0}) is not supported by this version of Intel® APS device.",
                                                                    source));
                }

                connectionManager.ConnectionTimeOut = TimeSpan.FromMilliseconds(Constants.DEFAULT_SERVICE_OPERATION_TIMEOUT);
                // Both disconnect bits go out in a single write, so the device moves straight to
                // the new combination.
                connectionManager.Add(USBCommand.CreateCommand(_deviceId, APSCommandType.Data, USBOptions.WriteEP, _writeRelayCommandOpCode, BitConverter.GetBytes(_relayOut)));
                connectionManager.ExecuteAllCommands(out readBuffer);
            }
        }

        public PowerSource GetPowerSource()
        {
            lock (_lock)
            {
                var relaysBytes = GetCurrentAPSRelayBits();
                return GetPowerSource(relaysBytes);
            }
        }

        /// <summary>
        /// Decodes the two disconnect bits, where a cleared bit means that supply is connected.
        /// Examples: 0 gives AcDc, 0x800000 (DC disconnected) gives ACOnly, 0x400000 gives DCOnly
        /// and 0xC00000 gives NoPower. All other bits are ignored.
        /// </summary>
        public PowerSource GetPowerSource(uint relaysBytes)
        {
            lock (_lock)
            {
                // The uint is reinterpreted as the flags enum, so bits with no named member pass
                // through and are ignored by HasFlag.
                var relays = (RelayOutBits)(int)relaysBytes;
                PowerSource currentPowerSource = PowerSource.NoPower;
                if (!relays.HasFlag(RelayOutBits.DisconnectDc))
                {
                    currentPowerSource = PowerSource.DCOnly;
                    if (!relays.HasFlag(RelayOutBits.DisconnectAc))
                    {
                        currentPowerSource = PowerSource.AcDc;
                    }
                }
                else if (!relays.HasFlag(RelayOutBits.DisconnectAc))
                {
                    currentPowerSource = PowerSource.ACOnly;
                }
                return currentPowerSource;
            }
        }

        /// <summary>
        /// These four helpers change only the local word. Nothing reaches the device until a caller
        /// queues a write of _relayOut.
        /// </summary>
        private void AcDc()
        {
            lock (_lock)
            {
                ClearRelayOutBits(RelayOutBits.DisconnectAc);
                ClearRelayOutBits(RelayOutBits.DisconnectDc);
            }
        }

        private void AcOnly()
        {
            lock (_lock)
            {
                ClearRelayOutBits(RelayOutBits.DisconnectAc);
                SetRelayOutBits(RelayOutBits.DisconnectDc);
            }
        }

        private void BatteryOnly()
        {
            lock (_lock)
            {
                ClearRelayOutBits(RelayOutBits.DisconnectDc);
                SetRelayOutBits(RelayOutBits.DisconnectAc);
            }
        }

        private void NoPower()
        {
            lock (_lock)
            {
                SetRelayOutBits(RelayOutBits.DisconnectAc);
                SetRelayOutBits(RelayOutBits.DisconnectDc);
            }
        }

        /// <summary>
        /// Returns the first two reply bytes as an unsigned 16-bit value in BitConverter's byte
        /// order. A reply shorter than two bytes makes BitConverter throw.
        /// </summary>
        public int ReadPort80()
        {
            lock (_lock)
            {
                byte[] readBuffer;
                ReadFromAps(READ_PORT80_COMMAND_OPCODE, out readBuffer);
                return BitConverter.ToUInt16(readBuffer, 0);
            }
        }

        /// <summary>
        /// Same decoding as ReadPort80, using the READ_MDDD opcode.
        /// </summary>
        public int ReadMddd()
        {
            lock (_lock)
            {
                byte[] readBuffer;
                ReadFromAps(READ_MDDD_COMMAND_OPCODE, out readBuffer);
                return BitConverter.ToUInt16(readBuffer, 0);
            }
        }

        /// <summary>
        /// Queues an eleven-step batch: power off, wait, close the CMOS relay, wait one second,
        /// connect AC, wait, power off, wait, open the CMOS relay, wait, connect AC. _relayOut is
        /// edited between the queued writes, and each write copies the word as it stands at that
        /// moment.
        /// </summary>
        public void ClearCmos(int delayAfterG3BeforeClosingJumper, int delayAfterConnectingPwr, int delayAfterDisconnectingPwr, int delayAfterOpeningJumper)
        {
            APSConfiguration.VerifyDelay(delayAfterG3BeforeClosingJumper);
            APSConfiguration.VerifyDelay(delayAfterConnectingPwr);
            APSConfiguration.VerifyDelay(delayAfterDisconnectingPwr);
            APSConfiguration.VerifyDelay(delayAfterOpeningJumper);

            lock (_lock)
            {
                GetCurrentAPSRelayBits();
                var connectionManager = new ServiceConnectionMngr();
                // Adds the four caller delays to the default operation timeout. Example: delays of
                // 1000, 2000, 1000 and 500 ms allow 4500 ms plus the default.
                connectionManager.ConnectionTimeOut = TimeSpan.FromMilliseconds(delayAfterG3BeforeClosingJumper +
                                                                                delayAfterConnectingPwr +
                                                                                delayAfterDisconnectingPwr +
                                                                                delayAfterOpeningJumper + Constants.DEFAULT_SERVICE_OPERATION_TIMEOUT);

                NoPower();
                connectionManager.Add(USBCommand.CreateCommand(_deviceId, APSCommandType.Data, USBOptions.WriteEP, _writeRelayCommandOpCode, BitConverter.GetBytes(_relayOut)));

                connectionManager.Add(DelayCommand.CreateCommand(_deviceId, APSCommandType.Delay, delayAfterG3BeforeClosingJumper));
                byte[] readBuffer;
                // The CMOS relay bit is found by parsing the name of APSConnector.Cmos into
                // RelayOutBits.Cmos, which is 1<<19.
                var cmosBit = (RelayOutBits)Enum.Parse(typeof(RelayOutBits), APSConnector.Cmos.ToString(), true);
                SetRelayOutBits(cmosBit);
                connectionManager.Add(USBCommand.CreateCommand(_deviceId, APSCommandType.Data, USBOptions.WriteEP, _writeRelayCommandOpCode, BitConverter.GetBytes(_relayOut)));

                connectionManager.Add(DelayCommand.CreateCommand(_deviceId, APSCommandType.Delay, Constants.ONE_SECOND_DELAY));
                AcOnly();
                connectionManager.Add(USBCommand.CreateCommand(_deviceId, APSCommandType.Data, USBOptions.WriteEP, _writeRelayCommandOpCode, BitConverter.GetBytes(_relayOut)));

                connectionManager.Add(DelayCommand.CreateCommand(_deviceId, APSCommandType.Delay, delayAfterConnectingPwr));
                NoPower();
                connectionManager.Add(USBCommand.CreateCommand(_deviceId, APSCommandType.Data, USBOptions.WriteEP, _writeRelayCommandOpCode, BitConverter.GetBytes(_relayOut)));

                connectionManager.Add(DelayCommand.CreateCommand(_deviceId, APSCommandType.Delay, delayAfterDisconnectingPwr));
                cmosBit = (RelayOutBits)Enum.Parse(typeof(RelayOutBits), APSConnector.Cmos.ToString(), true);
                ClearRelayOutBits(cmosBit);
                connectionManager.Add(USBCommand.CreateCommand(_deviceId, APSCommandType.Data, USBOptions.WriteEP, _writeRelayCommandOpCode, BitConverter.GetBytes(_relayOut)));

                connectionManager.Add(DelayCommand.CreateCommand(_deviceId, APSCommandType.Delay, delayAfterOpeningJumper));
                // The sequence always ends with AC connected and DC disconnected, whatever the
                // power source was before the call.
                AcOnly();
                connectionManager.Add(USBCommand.CreateCommand(_deviceId, APSCommandType.Data, USBOptions.WriteEP, _writeRelayCommandOpCode, BitConverter.GetBytes(_relayOut)));

                connectionManager.ExecuteAllCommands(out readBuffer);
            }
        }

        public void ClearCmos()
        {
            lock (_lock)
            {
                // The two G3 delays come from the configuration; the delays around connecting
                // power and opening the jumper come from constants.
                ClearCmos(_configuration.ClearCmosDelayAfterFirstG3, Constants.CLEAR_CMOS_DELAY_AFTER_CONNECTING_POWER, _configuration.ClearCmosDelayAfterSecondG3,
                          Constants.CLEAR_CMOS_DELAY_AFTER_OPENNING_JUMPER);
            }
        }

        /// <summary>
        /// Reads the relays, sets the bit whose RelayOutBits name equals the connector name, and
        /// writes the word back in one command. A connector with no matching member throws
        /// NotSupportedException before anything is sent.
        /// </summary>
        public void ConnectConnector(APSConnector connector)
        {
            lock (_lock)
            {
                GetCurrentAPSRelayBits();

                var connectionManager = new ServiceConnectionMngr();
                byte[] readBuffer;
                RelayOutBits connectorBit = GetConnectorBit(connector);

                SetRelayOutBits(connectorBit);
                connectionManager.ConnectionTimeOut = TimeSpan.FromMilliseconds(Constants.DEFAULT_SERVICE_OPERATION_TIMEOUT);
                connectionManager.Add(USBCommand.CreateCommand(_deviceId, APSCommandType.Data, USBOptions.WriteEP, _writeRelayCommandOpCode, BitConverter.GetBytes(_relayOut)));
                connectionManager.ExecuteAllCommands(out readBuffer);
            }
        }

        /// <summary>
        /// Mirror of ConnectConnector that clears the connector bit instead of setting it.
        /// </summary>
        public void DisconnectConnector(APSConnector connector)
        {
            lock (_lock)
            {
                GetCurrentAPSRelayBits();

                var connectionManager = new ServiceConnectionMngr();
                byte[] readBuffer;
                RelayOutBits connectorBit = GetConnectorBit(connector);

                ClearRelayOutBits(connectorBit);
                connectionManager.ConnectionTimeOut = TimeSpan.FromMilliseconds(Constants.DEFAULT_SERVICE_OPERATION_TIMEOUT);
                connectionManager.Add(USBCommand.CreateCommand(_deviceId, APSCommandType.Data, USBOptions.WriteEP, _writeRelayCommandOpCode, BitConverter.GetBytes(_relayOut)));
                connectionManager.ExecuteAllCommands(out readBuffer);
            }
        }

        public bool IsConnectorEnabled(APSConnector connector)
        {
            lock (_lock)
            {
                // Uses only the cached version bytes and makes no device read. The range test
                // depends on the order of APSConnector members between Ex12 and Ex19.
                if ((_deviceFpgaVersion == null) || (_deviceFpgaVersion.Length < 1))
                {
                    _logger.Error("device version not initialized, try to rein");
                    throw new Exception("device version not initialized, try to rein");
                }
                byte fpgaVer = _deviceFpgaVersion[0];
                // Connectors Ex12 to Ex19 count as present only when the top bit of the first
                // cached version byte is set.
                if ((connector >= APSConnector.Ex12) && (connector <= APSConnector.Ex19))
                {
                    // Example: a first cached byte of 0x85 has bit 7 set, so Ex15 reports enabled,
                    // while 0x05 reports it disabled. Connectors outside the range always report
                    // true.
                    if ((fpgaVer & 0x80) != 0)
                        return true;
                    return false;
                }
                return true;
            }
        }

        public bool IsConnectorSet(APSConnector apsConnector)
        {
            lock (_lock)
            {
                var currentRelayStatuses = GetCurrentAPSRelayBits();
                return IsConnectorSet(apsConnector, currentRelayStatuses);
            }
        }

        /// <summary>
        /// Tests the named bit in a supplied word without any device access. Example: Ex19 is set
        /// in 0x1, while Ex1 needs bit 18 (0x40000).
        /// </summary>
        public bool IsConnectorSet(APSConnector apsConnector, UInt32 relaysOut)
        {
            lock (_lock)
            {
                var relayStatusBits = (RelayOutBits)(int)relaysOut;
                RelayOutBits connectorBit;
                try
                {
                    connectorBit = (RelayOutBits)Enum.Parse(typeof(RelayOutBits), apsConnector.ToString(), true);
                }
                catch (Exception ex)
                {
                    _logger.Error(apsConnector + " is not supported by this generation of Intel® APS device.", ex);
                    throw new NotSupportedException(apsConnector + " is not supported by this generation of Intel® APS device.", ex);
                }
                return (relayStatusBits & connectorBit) != 0;
            }
        }

        public void SetActiveUsbSwitchOut(UsbSwitchOut usbSwitchOut)
        {
            lock (_lock)
            {
                // The device can only toggle the switch. The current output is therefore read
                // first, and the toggle is sent only when it differs, so repeating a call with the
                // same value changes nothing.
                if (usbSwitchOut != GetActiveUsbSwitchOut())
                {
                    ToggleUsbSwitch();
                }
            }
        }

        /// <summary>
        /// Get the active USB switch output.(Don't mix with current port_active state) .
        /// </summary>
        /// <returns></returns>
        public UsbSwitchOut GetActiveUsbSwitchOut()
        {
            lock (_lock)
            {
                // ReadActiveUsbOut yields only 0 or 1, and that value is cast directly to
                // UsbSwitchOut.
                return (UsbSwitchOut)ReadActiveUsbOut();
            }
        }

        public void SetExtendedInputEnablementStatus(ExtendedSignals extendedSignals, EnablementStatus enablementStatus)
        {
            lock (_lock)
            {
                // Adds a new entry or overwrites an existing one, so a repeated call replaces the
                // earlier status.
                if (!_extendedSignalsStatus.ContainsKey(extendedSignals))
                {
                    _extendedSignalsStatus.Add(extendedSignals, enablementStatus);
                }
                else
                {
                    _extendedSignalsStatus[extendedSignals] = enablementStatus;
                }
            }
        }

        public EnablementStatus GetExtendedInputEnablementStatus(ExtendedSignals extendedSignals)
        {
            lock (_lock)
            {
                // A signal that was never set reads as Disable. The constructor has already
                // enabled Inex1 through Inex5.
                return _extendedSignalsStatus.ContainsKey(extendedSignals) ? _extendedSignalsStatus[extendedSignals] : EnablementStatus.Disable;
            }
        }

        #region IAPSDriver Members

        public string GetDriverName()
        {
            return APS3_DRIVER_NAME;
        }

        #endregion

        #region IConfigurable Members

        public List<APSConfiguration.Parameter> GetConfigurationParameters()
        {
            // Returns the stored list itself, so changes a caller makes to it are visible to later
            // callers.
            return _configurationParameters;
        }

        public void SetConfigurationParameters(List<APSConfiguration.Parameter> parameters)
        {
            lock (_lock)
            {
                // Rebuilds the configuration from the parameters but keeps the signal mapping
                // loaded by the last ConfigureAPS.
                _configurationParameters = parameters;
                _configuration = new APSConfiguration(_configurationParameters);
            }
        }

        public void ConfigureAPS(APSConfiguration configuration)
        {
            lock (_lock)
            {
                // The new configuration is stored before the load. If loading fails, the call
                // throws SignalMappingLoadException with the new configuration kept and the
                // previous mapping still in place.
                _configuration = configuration;
                try
                {
                    _platformSignalMapping = XmlTableLoader.LoadMappingTable(ConfigurationUtils.GetFileFullName(_configuration, this));
                }
                catch (Exception ex)
                {
                    throw new SignalMappingLoadException(ex);
                }
            }
        }

        public string[] GetRequiredSignalMappingFilesFullNames(APSConfiguration apsConfiguration)
        {
            // Returns the one mapping file this driver needs for the given configuration, the same
            // file name that ConfigureAPS loads.
            return new[] { ConfigurationUtils.GetFileFullName(apsConfiguration, this) };
        }

        #endregion

        #endregion

        #region Inner Logic

        public UInt32 GetCurrentAPSRelayBits()
        {
            lock (_lock)
            {
                byte[] readBuffer;
                // Stores the reply in _relayOut as well as returning it. Every relay-changing
                // method relies on this refresh.
                ReadFromAps(READ_RELAY_COMMAND_OPCODE, out readBuffer);
                // Pads short replies to four bytes. Example: reply {0x00,0x40} becomes
                // {0x00,0x40,0,0}, which a little-endian BitConverter reads as 0x4000, Ex5 set.
                var paddedReadBuffer = PadBufferWithZeroes(readBuffer, 4);
                _relayOut = BitConverter.ToUInt32(paddedReadBuffer, 0);
                return _relayOut;
            }
        }

        /// <summary>
        /// Get FPGA code version.
        /// </summary>
        /// <returns>FPGA code version as dot separated string.</returns>
        public string GetCodeVersion()
        {
            lock (_lock)
            {
                // Each byte becomes one decimal part, in the order left after reversal: bytes
                // 0,0,39 give "0.0.39". The read also refreshes _deviceFpgaVersion.
                var bytes = ReadFpgaCodeVersion();
                var version = new string[bytes.Length];
                for (int i = 0; i < bytes.Length; i++)
                {
                    version[i] = bytes[i].ToString();
                }
                return string.Join(".", version);
            }
        }

        private RelayOutBits GetConnectorBit(APSConnector connector)
        {
            try
            {
               // A case-insensitive name lookup. Any parse failure becomes NotSupportedException.
               return (RelayOutBits)Enum.Parse(typeof(RelayOutBits), connector.ToString(), true);
            }
            catch (Exception ex)
            {
                _logger.Error("The requested operation is not supported by this generation of Intel® APS device.", ex);
                throw new NotSupportedException("The requested operation is not supported by this generation of Intel® APS device.", ex);
            }
        }

        private void SetRelayOutBits(RelayOutBits bits)
        {
            // Changes only the local word; a caller must queue a write to apply it.
            _relayOut |= (uint)bits;
        }

        private void ClearRelayOutBits(RelayOutBits bits)
        {
            // Example: with _relayOut at 0x200001, clearing Pwr (0x200000) leaves 0x1.
            _relayOut &= ~((uint)bits);
        }

        /// <summary>
        /// Writes _relayOut, then reads it back, which overwrites _relayOut with the device value.
        /// On a mismatch it writes the intended word once more and reads again; a second mismatch
        /// throws.
        /// </summary>
        private void WriteRelayOutBits()
        {
            uint oldRelaysOut = _relayOut;
            WriteToAps(_writeRelayCommandOpCode, _relayOut);
            var relaysAfter = GetCurrentAPSRelayBits();
            if (oldRelaysOut != relaysAfter)
            {
                WriteToAps(_writeRelayCommandOpCode, oldRelaysOut);
                relaysAfter = GetCurrentAPSRelayBits();
                if (oldRelaysOut != relaysAfter)
                {
                    _logger.Error("Device may be defect.");
                    throw new Exception("Device may be defect.");
                }
            }
        }

        private byte[] ReadFpgaCodeVersion()
        {
            byte[] readBuffer;
            ReadFromAps(READ_VERSION_COMMAND_OPCODE, out readBuffer);
            // Reverse the result because the data came as big endian;
            Array.Reverse(readBuffer);
            // Caches a clone, so later changes to the returned array do not touch the cached
            // bytes.
            _deviceFpgaVersion = (byte[])readBuffer.Clone();
            return readBuffer;
        }

        private int ReadActiveUsbOut()
        {
            byte[] readBuffer;
            ReadFromAps(READ_ACTIVE_USB_OUT_COMMAND_OPCODE, out readBuffer);
            // Keeps only the lowest bit of the first reply byte, so the result is 0 or 1.
            return readBuffer[0] & 1;
        }

        private void WriteToAps(byte opcode, UInt32 data)
        {
            // Sends the four bytes that BitConverter produces for data.
            byte[] dataBits = BitConverter.GetBytes(data);
            WriteToAps(opcode, dataBits);
        }

        private void VerifyDriverInstalledAndServiceRunning()
        {
            var driverStatus = VerificationUtils.DriverStatus(APS_DRIVER_MISSING_NAME);
            var serviceStatus = VerificationUtils.ServiceStatus(APS_SERVICE_NAME);
            // Either non-empty status text is reported. When both are empty, the generic
            // not-connected APSException below is thrown instead.
            if ((driverStatus != string.Empty ||
                 serviceStatus != string.Empty))
            {
                throw new APSException(driverStatus + "\n" +
                                       serviceStatus);
            }

            throw new APSException("APS is not connected");
        }

        internal void WriteToAps(byte opcode, byte[] dataBits, params bool[] isBigEndian)
        {
            // Locks on the instance itself, which is a different monitor from _lock.
            lock (this)
            {
                byte[] readBuffer;
                var connectionManager = new ServiceConnectionMngr();

                // When the optional flag's first value is true, dataBits is reversed in place, so
                // the caller's array is changed too.
                if (isBigEndian.Length != 0 && isBigEndian[0] == true)
                {
                    Array.Reverse(dataBits);
                }
                try
                {
                    connectionManager.ConnectionTimeOut = TimeSpan.FromMilliseconds(Constants.DEFAULT_SERVICE_OPERATION_TIMEOUT);
                    connectionManager.Add(USBCommand.CreateCommand(_deviceId, APSCommandType.Data, USBOptions.WriteEP, opcode, dataBits));

                    connectionManager.ExecuteAllCommands(out readBuffer);
                }
                catch (Exception ex)
                {
                    // Service errors are logged, then rethrown wrapped in a plain Exception that
                    // keeps the original as its inner exception.
                    _logger.Error("Error on Intel® APS", ex);
                    throw new Exception("Intel® APS", ex);
                }
            }
        }

        private void ReadFromAps(byte command, out byte[] readBuffer)
        {
            // Sends one read command per call with the default timeout, and the reply comes
            // straight from ExecuteAllCommands.
            lock (_lock)
            {
                var connectionManager = new ServiceConnectionMngr();

                connectionManager.ConnectionTimeOut = TimeSpan.FromMilliseconds(Constants.DEFAULT_SERVICE_OPERATION_TIMEOUT);
                connectionManager.Add(USBCommand.CreateCommand(_deviceId, APSCommandType.Data, USBOptions.ReadEP, command, null));
                connectionManager.ExecuteAllCommands(out readBuffer);
            }
        }

        private static byte[] PadBufferWithZeroes(byte[] bufferToBePadded, int newBufferLength)
        {
            var paddedBuffer = bufferToBePadded;
            // A buffer at least newBufferLength long is returned unchanged. A shorter one is
            // copied into a new zero-filled array; example: {0x05} padded to 4 gives {5,0,0,0}.
            if (bufferToBePadded.Length < newBufferLength)
            {
                paddedBuffer = new byte[newBufferLength];
                Array.Copy(bufferToBePadded, paddedBuffer, bufferToBePadded.Length);
                for (int i = bufferToBePadded.Length; i < newBufferLength; i++)
                {
                    paddedBuffer[i] = 0;
                }
            }
            return paddedBuffer;
        }

        private bool IsSystemInState(BitArray platformSignals, SystemState state)
        {
            SystemState systemState;
            // HasFlag treats SystemState as a bit set, so any resolved state that includes the
            // requested flag counts as a match. An unresolved pattern gives false.
            return TryGetState(platformSignals, out systemState) && systemState.HasFlag(state);
        }

        private bool TryGetState<T>(BitArray platformSignals, out T state)
        {
            // A non-throwing lookup through the mapping. Both IsSystemInState and
            // IsSystemInDeepSleep treat a false result as a negative answer.
            return _platformSignalMapping.TryGetState(platformSignals, out state);
        }

        public SystemState GetSystemState(BitArray platformSignals)
        {
            // Resolves from a snapshot the caller supplies, without a device read or the lock.
            return _platformSignalMapping.GetState<SystemState>(platformSignals);
        }

        public MeState GetMeState(BitArray platformSignals)
        {
            return _platformSignalMapping.GetState<MeState>(platformSignals);
        }

        public bool IsSystemInDeepSleep(BitArray platformSignals)
        {
            DeepSleepState deepSleepState;
            if (TryGetState(platformSignals, out deepSleepState))
            {
                // Only DS3, DS4, DS4i and DS5 count as deep sleep. Any other value falls through
                // to false.
                switch (deepSleepState)
                {
                    case DeepSleepState.DS3:
                    case DeepSleepState.DS4:
                    case DeepSleepState.DS4i:
                    case DeepSleepState.DS5:
                        {
                            return true;
                        }
                }
            }
            return false;
        }

        public DeepSleepState GetDeepSleepState(BitArray platformSignals)
        {
            lock (_lock)
            {
                return _platformSignalMapping.GetState<DeepSleepState>(platformSignals);
            }
        }

        public SignalState GetExtendedSignalState(BitArray platformSignals, ExtendedSignals extendedSignal)
        {
            // The enum value is used as a bit index into the signal array. An index at or past the
            // array length reads as On, and so does a set bit. Example: with 16 signal bits, index
            // 20 reports On.
            return (platformSignals.Count <= (int)extendedSignal || platformSignals[(int)extendedSignal]) ? SignalState.On : SignalState.Off;
        }

        #region Update Leds

        public void UpdateLeds(BitArray platformsignals)
        {
                // The LED mask is built from one signal snapshot. Example: MeOn, S0, and Inex2 on
                // and enabled give 0x1|0x2|0x40 = 0x43.
                Int32 leds = 0;
            try
            {
                
                MeState meState;

                // The Me bit is set only when the state resolves and equals MeOn.
                if ((_platformSignalMapping.TryGetState(platformsignals, out meState)) && (meState == MeState.MeOn))
                {
                    leds = SetBit(leds, (int)Leds.Me);
                }

                leds = GetSystemStateLeds(_platformSignalMapping, platformsignals, leds);

                // The DeepSleep LED depends on Inex1's enable flag rather than on an extended
                // signal's state.
                if (IsSystemInDeepSleep(platformsignals) &&
                    GetExtendedInputEnablementStatus(ExtendedSignals.Inex1) == EnablementStatus.Enable)
                {
                    leds = SetBit(leds, (int)Leds.DeepSleep);
                }

                leds = GetExtendedSignalLeds(platformsignals, leds);
                SetLeds((uint)leds);
            }
            catch (Exception ex)
            {
                // Any exception, including one from SetLeds or from a null mapping, is logged here
                // and not rethrown.
                _logger.Error("Error:" + ex.Message);
            }
        }

        private int GetExtendedSignalLeds(BitArray platformsignals, int leds)
        {
            // Each of Inex2 through Inex5 needs both its signal On and its enable flag set. Inex1
            // is not checked here.
            if (GetExtendedSignalState(platformsignals, ExtendedSignals.Inex2) == SignalState.On &&
                GetExtendedInputEnablementStatus(ExtendedSignals.Inex2) == EnablementStatus.Enable)
            {
                leds = SetBit(leds, (int)Leds.Inex2);
            }

            if (GetExtendedSignalState(platformsignals, ExtendedSignals.Inex3) == SignalState.On &&
                GetExtendedInputEnablementStatus(ExtendedSignals.Inex3) == EnablementStatus.Enable)
            {
                leds = SetBit(leds, (int)Leds.Inex3);
            }

            if (GetExtendedSignalState(platformsignals, ExtendedSignals.Inex4) == SignalState.On &&
                GetExtendedInputEnablementStatus(ExtendedSignals.Inex4) == EnablementStatus.Enable)
            {
                leds = SetBit(leds, (int)Leds.Inex4);
            }

            if (GetExtendedSignalState(platformsignals, ExtendedSignals.Inex5) == SignalState.On &&
                GetExtendedInputEnablementStatus(ExtendedSignals.Inex5) == EnablementStatus.Enable)
            {
                leds = SetBit(leds, (int)Leds.Inex5);
            }

            return leds;
        }

        private static int GetSystemStateLeds(PlatformSignalMapping mapping, BitArray platformsignals, int leds)
        {
            SystemState systemState;
            // Uses equality tests, not flag tests, so a combined SystemState value lights no S
            // LED. An unresolved pattern leaves the mask unchanged.
            if (mapping.TryGetState(platformsignals, out systemState))
            {
                if (systemState == SystemState.S0)
                {
                    leds = SetBit(leds, (int)Leds.S0);
                }
                if (systemState == SystemState.S3)
                {
                    leds = SetBit(leds, (int)Leds.S3);
                }
                if (systemState == SystemState.S4)
                {
                    leds = SetBit(leds, (int)Leds.S4);
                }
                if (systemState == SystemState.S5)
                {
                    leds = SetBit(leds, (int)Leds.S5);
                }
            }
            return leds;
        }
        #endregion

        #region Helpers

        private void ToggleUsbSwitch()
        {
            // Doesn't matter what the parameter we send is - the USB switch is toggled every time we send the command
            WriteToAps(USB_SWITCH_COMMAND_OPCODE, 0);
        }

        #region Bits operation funcs

        private static int SetBit(int number, byte bitToSet)
        {
            // Example: SetBit(0x1, 6) gives 0x41.
            return number | (1 << bitToSet);
        }


        private static int ClearBit(int number, byte bitToClear)
        {
            // Example: ClearBit(0x43, 0) gives 0x42.
            return number & ~(1 << bitToClear);
        }

        private static byte GetBit(int number, byte bitNumber)
        {
            // Returns 1 or 0. Example: GetBit(0x40, 6) is 1 and GetBit(0x40, 5) is 0.
            return (byte)((number & ((1 << bitNumber))) >> bitNumber);
        }

        private static bool IsBitSet(int number, byte bitIndex)
        {
            // Same test as GetBit, returned as a bool.
            return (number & (1 << bitIndex)) != 0;
        }

        #endregion

        #endregion

        #endregion

        /// <summary>
        /// Gets a KbEmulatorDriver wrapped as IKbeDriver.
        /// </summary>
        /// <returns>IKbeDriver implementation.</returns>
        public IKbeDriver GetKbeDriver()
        {
            // Creates a new instance on every call, built without the device id or configuration.
            return new KbEmulatorDriver();
        }

        public ISpiDriver GetSpiDriver()
        {
            // Creates a new SPI driver per call from the platform version and device id these
            // fields hold at the time of the call.
            return new Aps3SpiDriver(_configuration.PlatformVersion, _deviceId);
        }
    }
}

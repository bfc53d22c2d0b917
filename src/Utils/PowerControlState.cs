using System;
using System.Threading;
using System.Collections;
using APSCommon.Drivers;
using APSCommon.Exceptions;
using APSCommon.General;
using Intel.SSR.Data.PlatformObject;
using Intel.SSR.Services.ConfigManager;
using Intel.SSR.Services.Gpio;
using Intel.SSR.Services.PlatformControl;
using Intel.SSR.Services.PowerControl;
using log4net;
using PowerDataStructure;


namespace APSCommon.Utils
{
    /// <summary>
    /// Handles functionality such as sending power off/push power/push reset commands. Reading state signals
    ///  by communicating with the system through ThumbKing. Power state is read and changed via PowerControlInterface.
    ///  NOTE: class implements the IFeature interface, and should be only used by FeatureController
    /// </summary>
    internal class PowerControlState : IFeature
    {
        private const string DEVICE_NAME = "TTK2";
        private static readonly ILog _logger = LogManager.GetLogger(typeof(TTK2Driver));
        /// <summary>
        /// The two port states together encode the power source; GetPowerSource and SetPowerSource
        /// must keep the same port mapping.
        /// </summary>
        private const int PORT_0 = 0; // Port 0 - S0/S3 => call ports of TTK2
        private const int PORT_1 = 1; // Port 1 - G3
        private const string PORT_D = "d";
        /// <summary>
        /// Passing -1 for a delay selects the configured value instead.
        /// </summary>
        private const int INITIALIZE_DEFAULT = -1;
        private readonly APSConfiguration _pwrConfiguration;
        private IPlatformControl _platformControl;
        private IPowerControl _powerControl;
        private readonly object _lock;
        private IGpioPort _sysStatePort;

        public PowerControlState()
        {
            _lock = new object();
            _pwrConfiguration = new APSConfiguration();
            Initialize();
        }

        /// <summary>
        /// Checks if the power control state feature is initialized
        /// </summary>
        public bool IsInitialized()
        {
            return ((_powerControl != null) &&
                    (_platformControl != null) &&
                    (_sysStatePort != null));
        }
        
        /// <summary>
        /// Initializes the power control state feature by checking and initializing the gpioPlatformControl, powerControl and 
        /// gpioSysState interfaces.
        /// </summary>
        public void Initialize()
        {
            // Initialization only counts as done once all three interfaces are set, so a partial
            // earlier failure is retried on the next call.
            if (IsInitialized())
            {
                return;
            }

            try
            {
                //PowerControlInterface is used for S0/S3 and G3 states
                //GPIO2 thumbking is used for sending platform control commands (ie. push button, etc)
                //GPIOSigState is used for reading the state of the lines

                _powerControl = PowerControlInterfaceControl.GetPowerControlInterface(null);
                // The path is relative, so it resolves against the current working directory.
                PlatformObject platformObject = ConfigManagerInterfaceControl.GetXmlInterface().Load(@"Xml Configurations\MiniPort80_smbus.xml");
                _platformControl = GPIOPlatformControlInterfaceControl.GetThumbKingDeviceInterface(platformObject, false);
                
                var gpioPort = new GpioPort(PORT_D, 3);
                _sysStatePort = GpioPortInterfaceControl.GetThumbKingFtdiDeviceInterface(gpioPort, null);
                // Pending data on the state port is purged before the first read.
                _sysStatePort.PurgePort();
            }
            catch
            {
                // Every failure, including a bad configuration file, is reported as the device not
                // being installed and the original exception is discarded. The interfaces already
                // opened are closed, so a retry opens them afresh.
                CloseInterface();
                throw new TTK2NotInstalledException();
            }
        }

        /// <summary>
        /// Returns the power source based on the parameters retrieved from the powerControlInterface
        /// </summary>
        public PowerSource GetPowerSource()
        {
            Initialize();
            if (!IsInitialized())
            {
                throw new FeatureNotInitializedException("failed to initializeTTK2");
            }

            // Port 0 = S0/S3
            // Port 1 = G3
            // Get state of both ports 
            bool[] retPortStates = _powerControl.GetStateAllPorts();

            // if Port 0 = HI and Port 1 = low => S0
            if (retPortStates[PORT_0] && !retPortStates[PORT_1])
                return PowerSource.S0;

            // if both ports are low => S0S3
            if (!retPortStates[PORT_1])
                return PowerSource.S0S3;

            // if both ports are hi => G3S5AC
            if (retPortStates[PORT_0])
                return PowerSource.G3S5AC;

            // Port 0 low and port 1 high is the only case that is left.
            return PowerSource.G3DC;
        }

        /// <summary>
        /// Sets the power source
        /// </summary>
        /// <param name="source"></param>
        public void SetPowerSource(PowerSource source)
        {
            Initialize();

            if (!IsInitialized())
            {
                throw new FeatureNotInitializedException("failed to initializeTTK2");
            }

            switch (source)
            {
                case PowerSource.S0:
                    // turn port 0 off
                    _powerControl.PortOff(PORT_0);
                    _powerControl.PortOn(PORT_1);
                    break;

                case PowerSource.G3S5AC:
                    _powerControl.PortOff(PORT_0);
                    _powerControl.PortOff(PORT_1);
                    break;

                case PowerSource.S0S3:
                    _powerControl.PortOn(PORT_1);
                    _powerControl.PortOn(PORT_0);
                    break;

                case PowerSource.G3DC:
                    _powerControl.PortOff(PORT_1);
                    _powerControl.PortOn(PORT_0);
                    break;

                default:
                    _logger.Error(string.Format("Provided PowerSource ({0}) is not supported by this version of Intel® TTK2 device.", source));
                    throw new ArgumentException("Invalid argument supplied to SetPowerSource: " + source);
            }
        }

        /// <summary>
        /// Executes a push and release command for the reset using the currently configured 
        /// time delays sent from the APS Configuration File.
        /// </summary>
        public void PushReleaseReset(int milliseconds = INITIALIZE_DEFAULT)
        {
            if (milliseconds == INITIALIZE_DEFAULT)
            {
                milliseconds = _pwrConfiguration.ShortResetHoldTime;
            }
            Initialize();
            if (!IsInitialized())
            {
                throw new FeatureNotInitializedException("failed to initializeTTK2");
            }

            // The button stays pressed for the given number of milliseconds and is released
            // afterwards; an exception thrown by Sleep or between the two calls would leave it
            // pressed.
            _platformControl.PushReset();
            Thread.Sleep(milliseconds);
            _platformControl.ReleaseReset();
        }

        /// <summary>
        ///  Executes a push and release command for the power using the currently configured 
        /// time delays sent from the APS Configuration File.
        /// </summary>
        public void PushReleasePower(int milliseconds = INITIALIZE_DEFAULT)
        {
            if (milliseconds == INITIALIZE_DEFAULT)
            {
                milliseconds = _pwrConfiguration.ShortPowerHoldTime;
            }
            Initialize();

            if (!IsInitialized())
            {
                throw new FeatureNotInitializedException("failed to initializeTTK2");
            }
            
            _platformControl.PushPower();
            Thread.Sleep(milliseconds);
            _platformControl.ReleasePower();
        }

        /// <summary>
        /// Executes a push and release command for the power using the currently configured 
        /// time delays sent from the APS Configuration File.
        /// </summary>
        public void UnconditionalPowerDown()
        {
            // This is the same press as PushReleasePower with the longer configured hold, 7000 ms
            // by default.
            PushReleasePower(_pwrConfiguration.UnconditionalPowerHoldTime);
        }

        /// <summary>
        /// Returns the entire state of the bit array.
        /// </summary>
        /// <returns>Returns the bit array value from the gpioPort interface</returns>
        public BitArray GetSignalArray(BitArray mask)
        {
            uint pins;
            lock (_lock)
            {
                if (!IsInitialized())
                {
                    throw new FeatureNotInitializedException("TTK2 failed to initialize because of cross feature issue");
                }

                try
                {
                    // The port lock and _lock both guard the read; Unlock runs even if the purge
                    // or the read throws.
                    _sysStatePort.Lock();
                    //call to purge port is here because of APS CR me9 - 233.
                    _sysStatePort.PurgePort();

                    pins = _sysStatePort.GPIOGetPins();
                }
                finally
                {
                    _sysStatePort.Unlock();
                }
            }
            // Four bytes give 32 bits with pin 0 as bit 0; after the mask the result is only as
            // long as the shorter of 32 and the mask length.
            return new BitArray(BitConverter.GetBytes(pins)).SafeAnd(mask);
        }
        
        /// <summary>
        /// Clears the CMOS using the currently configured 
        /// time delays sent from the APS Configuration File.
        /// </summary>
        public void ClearCmos(int delayAfterG3BeforeClosingJumper = INITIALIZE_DEFAULT, int delayAfterConnectingPwr = INITIALIZE_DEFAULT, 
            int delayAfterDisconnectingPwr = INITIALIZE_DEFAULT, int delayAfterOpeningJumper = INITIALIZE_DEFAULT)
        {
            // If any one delay is left at -1, all four are replaced by configured values and the
            // explicit ones are ignored.
            if (delayAfterG3BeforeClosingJumper == INITIALIZE_DEFAULT || 
                delayAfterConnectingPwr == INITIALIZE_DEFAULT || 
                delayAfterDisconnectingPwr == INITIALIZE_DEFAULT || 
                delayAfterOpeningJumper == INITIALIZE_DEFAULT)
            {
                delayAfterG3BeforeClosingJumper = _pwrConfiguration.ClearCmosDelayAfterFirstG3;
                // The connect delay takes the first-G3 value and the opening-jumper delay takes
                // the second-G3 value.
                delayAfterConnectingPwr = _pwrConfiguration.ClearCmosDelayAfterFirstG3;
                delayAfterDisconnectingPwr = _pwrConfiguration.ClearCmosDelayAfterSecondG3;
                delayAfterOpeningJumper = _pwrConfiguration.ClearCmosDelayAfterSecondG3;
            }
            // CMOS is only cleared from G3DC; the state is read back after the delay and the clear
            // is aborted if the board has not reached it.
            SetPowerSource(PowerSource.G3DC);

            //This sleep is crucial because we can run into instances of failing to move into G3DC in time for setting clearCmosState
            Thread.Sleep(delayAfterG3BeforeClosingJumper);

            if (!GetPowerSource().Equals(PowerSource.G3DC))
            {
                    throw new TTK2Exception("System is not in G3 for clear Cmos. DSK device might be disconnected");
            }

            Initialize();
            lock (_lock)
            {
                if (!IsInitialized())
                {
                    throw new FeatureNotInitializedException(" failed to initialize because of cross feature issue");
                }
                // With the defaults this is 1000 + 10000 + 10000 = 21000 ms.
                var holdTime = Constants.ONE_SECOND_DELAY + delayAfterConnectingPwr + delayAfterDisconnectingPwr;

                _platformControl.ClearCMOS(holdTime);
            }

            //CR ME9  - 133 Sleep before setting state to SO
            Thread.Sleep(delayAfterOpeningJumper);
            // The board is always left in S0 after a successful clear, whatever its state was
            // before.
            SetPowerSource(PowerSource.S0);
        }

        /// <summary>
        /// Closes the interface by handling the opposite actions of the intiialize
        /// </summary>
        public void CloseInterface()
        {
            // After a partial initialization only the interfaces that were opened are closed.
            if (_platformControl != null)
                GPIOPlatformControlInterfaceControl.CloseInterface(_platformControl);
            if (_powerControl != null)
                PowerControlInterfaceControl.CloseInterface(_powerControl);
            if (_sysStatePort != null)
                _sysStatePort.Close();
            _sysStatePort = null;
            _platformControl = null;
            _powerControl = null;
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;

using APSCommon.General;

using log4net;

namespace APSCommon.Drivers
{
    /// <summary>
    /// Creates and holds the available APS drivers.
    /// </summary>
    [Serializable]
    public static class APSDriverFactory
    {
        /// <summary>
        /// Registered driver types map to the instance made for them. A null value means none has
        /// been made yet.
        /// </summary>
        private static bool _isDriverSingleton;
        private static readonly Dictionary<Type, IAPSDriver> _registeredDrivers;
        private static IAPSDriver _activeDriver;
        private static readonly ILog _logger = LogManager.GetLogger(typeof(APSDriverFactory));

        /// <summary>
        /// Singleton mode is on by default, and APS3 and TTK2 are registered before anything else
        /// runs.
        /// </summary>
        static APSDriverFactory()
        {
            IsDriverSingleton = true;
            _registeredDrivers = new Dictionary<Type, IAPSDriver>();
            //Default available drivers:
            RegisterDriver(typeof(APS3Driver));
            RegisterDriver(typeof(TTK2Driver));
            _activeDriver = null;
        }

        /// <summary>
        /// Registers a driver to be available as a platform driver.
        /// </summary>
        /// <param name="registeredDriverType">will be cast to IAPSDriver, so it must be inherited from IAPSDriver, otherwise and exception will be thrown</param>
        public static void RegisterDriver(Type registeredDriverType)
        {
            if (!typeof(IAPSDriver).IsAssignableFrom(registeredDriverType))
            {
                _logger.Error("registeredDriverType should be assignable from IAPSDriver!!!");
                throw new InvalidCastException("registeredDriverType should be assignable from IAPSDriver!!!");
            } 
            // Dictionary.Add throws if the same type is registered twice.
            _registeredDrivers.Add(registeredDriverType, null);
        }


        /// <summary>
        /// Get the list of the currently registered APS drivers
        /// </summary>
        /// <returns>List of the currently registered APS Drivers</returns>
        public static List<Type> EnumerateRegisteredDrivers()
        {
            return new List<Type>(_registeredDrivers.Keys);
        }

        /// <summary>
        /// Only APS3 and TTK2 are mapped here. Any other version throws NotSupportedException.
        /// </summary>
        public static IAPSDriver GetDriver(APSVersion apsVersion)
        {
            switch (apsVersion)
            {
                case APSVersion.APS3:
                    return GetDriver(typeof (APS3Driver));
                case APSVersion.TTK2:
                    return GetDriver(typeof (TTK2Driver));
                default:
                    _logger.Error("Intel® APS version: <" + apsVersion + "> is not supported by this application.");
                    throw new NotSupportedException("Intel® APS version: <" + apsVersion + "> is not supported by this application.");
            }
        }

        /// <summary>
        /// Get an instance of IAPSDriver of a specific type. If one already exists (and the factory referes to an IAPSDriver as a signleton) return the registered instance
        /// </summary>
        /// <param name="driverType"></param>
        public static IAPSDriver GetDriver(Type driverType)
        {
            //If the type isn't supported:
            if (!typeof(IAPSDriver).IsAssignableFrom(driverType))
            {
                _logger.Error("driverType should be assignable from IAPSDriver!!!");
                throw new InvalidCastException("driverType should be assignable from IAPSDriver!!!");
            }

            //if there is a restriction to support only one active object per object type
            if (IsDriverSingleton &&
                _registeredDrivers.ContainsKey(driverType) &&
                _registeredDrivers[driverType] != null )
            {
                return _registeredDrivers[driverType];
            }
            
            // A type with no public parameterless constructor throws inside
            // Activator.CreateInstance and never reaches the null check below.
            IAPSDriver driver = Activator.CreateInstance(driverType) as IAPSDriver;
            if (driver == null)
            {
                _logger.Error("Can not create new APS driver of type " + driverType);
                throw new NullReferenceException("Can not create new APS driver of type " + driverType);
            }
            
            // The first driver ever created becomes the active one unless SetActiveDriver is
            // called.
            if (_activeDriver == null)
            {
                _activeDriver = driver;
            }

            // The indexer throws KeyNotFoundException for a type that implements IAPSDriver but
            // was never registered. Only the first instance is stored, so with singleton mode off,
            // later calls return new unstored instances.
            if (_registeredDrivers[driverType] == null)
            {
                _registeredDrivers[driverType] = driver;
            }
            return driver;
        }

        public static IAPSDriver GetAPS3Driver()
        {
            return GetDriver(APSVersion.APS3);
        }

        public static IAPSDriver GetTTK2Driver()
        {
            return GetDriver(APSVersion.TTK2);
        }

        /// <summary>
        /// Sets the active driver to the instance of a specific type
        /// </summary>
        /// <param name="driverType"></param>
        public static void SetActiveDriver(Type driverType)
        {
            // With singleton mode off, this makes a new instance rather than reusing the stored
            // one.
            _activeDriver = GetDriver(driverType);
        }

        public static IAPSDriver GetActiveDriver()
        {
            return _activeDriver;
        }

        public static bool IsDriverSingleton
        {
            set { _isDriverSingleton = value; }
            get { return _isDriverSingleton; }
        }


    }
}

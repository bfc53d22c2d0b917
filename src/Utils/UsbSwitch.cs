/*
 * Drives a two-output USB switch through a GPIO port on port C. Setting the pin selects Out2,
 * clearing it selects Out1, and the mode read back from the port tells which output is active.
 * Every public action first re-runs Initialize, which opens and purges the port, so a failed open
 * surfaces as UsbSwitchNotConnectedException. CloseInterface releases the port and leaves
 * IsInitialized false.
 */
using Intel.SSR.Data.PlatformObject;
using Intel.SSR.Services.Gpio;
using System;
using APSCommon.Utils;
using APSCommon.General;
using APSCommon.Exceptions;

namespace APSCommon.Utils 
{
    class UsbSwitch : IFeature 
    {
        const string PORT_C = "C";
        const int SET_ACTIVE = 1;
        const string FEATURE_NAME = "USB Switch";

        /// <summary>
        /// Null until Initialize succeeds and again after CloseInterface; IsInitialized tests only
        /// this field.
        /// </summary>
        IGpioPort _gpioPort = null;

        /// <summary>
        /// Constructor.
        /// </summary>
        public UsbSwitch()
        {
            Initialize();
        }
        
        /// <summary>
        /// Check if the interface have initialized and ready for action. 
        /// </summary>
        /// <exception cref="FeatureNotInitializedException">
        /// This exception is throws if USB Switch fail to initialized.
        /// </exception>
        void SanityCheck()
        {
            // Reopens the port on every call, so each operation gets a freshly purged handle; a
            // failed open throws here, before the null test below.
            Initialize();

            if(!IsInitialized())
            {
                throw new FeatureNotInitializedException(FEATURE_NAME);
            }
        }

        public void CloseInterface()
        {
            if (!IsInitialized())
            {
              return;
            }

            if (this._gpioPort != null)
            { 
               _gpioPort.Close();
            }

            _gpioPort = null;
        }

        public void Initialize()
        {
            try
            {
                _gpioPort = GpioPortInterfaceControl.GetThumbKingFtdiDeviceInterface(new GpioPort(PORT_C, 2), null);
                _gpioPort.PurgePort();               
            }
            catch 
            {
                // Any failure from opening or purging is replaced by this exception, dropping the
                // original error.
                throw new UsbSwitchNotConnectedException();
            }
        }


        public bool IsInitialized()
        {
            return _gpioPort != null;
        }

        public void RedirectToUSB2()
        {
            SanityCheck();

            // Returns early when Out2 is already active, so no pin write is issued.
            if (GetActiveUSB().Equals(UsbSwitchOut.Out2))
            {
                return;
            }

            try
            {
                // Lock, with the Unlock in finally, brackets the pin write so the port is released
                // even if the write throws.
                _gpioPort.Lock();
                _gpioPort.GPIOSetPins(Convert.ToUInt16(SET_ACTIVE));
            }
            finally
            {
                _gpioPort.Unlock();
            }
        }

        public void RedirectToUSB1()
        {
            SanityCheck();

            if (GetActiveUSB().Equals(UsbSwitchOut.Out1))
            {
                return;
            }

            try
            {
                _gpioPort.Lock();
                _gpioPort.GPIOClearPins(Convert.ToUInt16(SET_ACTIVE));
            }
            finally
            {
                _gpioPort.Unlock();
            }
        }

        public UsbSwitchOut GetActiveUSB()
        {
            SanityCheck();

            int mode = -1;

            try
            {
                _gpioPort.Lock();
                mode = (int)_gpioPort.GPIOGetMode();
            }
            catch (Exception exp)
            {
                throw exp;
            }
            finally
            {
                _gpioPort.Unlock();
            }
		    // Mode 0 maps to Out1; every other value maps to Out2.
		    if (mode == 0)
		    {
			    return UsbSwitchOut.Out1;
            }
            return UsbSwitchOut.Out2;
        }
    }
}

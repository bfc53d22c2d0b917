/*
 * Runs one TTK2 or APS3 device through a fixed sequence from four command-line arguments: version,
 * TTK2 signal pattern or APS3 device id, power source and USB output. It gets the driver from
 * APSDriverFactory, configures it, and, for TTK2 only, loads the pattern onto the state port
 * before it initializes. It then prints the device states and sets the power source, the power
 * button and the USB output. Any failure along the way prints one line and exits with 1.
 */
using System;
using APSCommon.Drivers;
using APSCommon.General;
using APSCommon.Utils;
using Intel.SSR.Services.Gpio;
using PowerDataStructure;

namespace APSCommon.Example
{
    /// <summary>
    /// Example TTK2|APS3 &lt;signal pattern (TTK2) or device id (APS3)&gt; &lt;power source&gt; &lt;Out1|Out2&gt;
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            try
            {
                if (args.Length != 4)
                {
                    throw new ArgumentException("Usage: Example TTK2|APS3 <signal pattern (TTK2) or device id (APS3)> <power source> <Out1|Out2>");
                }
                // Enum names are matched without regard to case, so "ttk2" or "acdc" parse; an
                // unknown name throws ArgumentException and ends in the error path.
                var version = (APSVersion)Enum.Parse(typeof(APSVersion), args[0], true);
                var powerSource = (PowerSource)Enum.Parse(typeof(PowerSource), args[2], true);
                var usbSwitchOut = (UsbSwitchOut)Enum.Parse(typeof(UsbSwitchOut), args[3], true);

                var driver = APSDriverFactory.GetDriver(version);
                // Configuration has to come before InitializeComponent: an APS3 driver that was
                // never configured reports false from it (see
                // AnUnconfiguredDeviceIsNotInitialized).
                driver.ConfigureAPS(new APSConfiguration());
                if (version == APSVersion.TTK2)
                {
                    // The board: its signal lines (first character = bit 0) on the TTK2 stand-in's state port.
                    var statePort = GpioPortInterfaceControl.GetThumbKingFtdiDeviceInterface(new GpioPort("d", 3), null);
                    // All pins are cleared first because setting pins only ORs them in, so bits
                    // left from an earlier pattern would otherwise stay. The pattern "101" sets
                    // pins 0 and 2 (value 5).
                    statePort.GPIOClearPins(ushort.MaxValue);
                    statePort.GPIOSetPins((ushort)BitArrayTools.FromString(args[1]).ToUint32());
                }
                // TTK2 gets null here, and its InitializeComponent(string) ignores the argument
                // anyway.
                if (!driver.InitializeComponent(version == APSVersion.APS3 ? args[1] : null))
                {
                    throw new APSException("The device could not be initialized.");
                }

                Console.WriteLine("System state: " + driver.GetSystemState());
                Console.WriteLine("ME state: " + driver.GetMeState());
                Console.WriteLine("Deep sleep state: " + driver.GetDeepSleepState());
                driver.SetPowerSource(powerSource);
                Console.WriteLine("Power source: " + driver.GetPowerSource());
                driver.ShortPowerButton();
                driver.SetActiveUsbSwitchOut(usbSwitchOut);
                Console.WriteLine("USB switch output: " + driver.GetActiveUsbSwitchOut());
                return 0;
            }
            catch (Exception ex)
            {
                // Newlines are replaced so that a multi-line message stays on one output line.
                Console.WriteLine("Error: " + ex.Message.Replace(Environment.NewLine, " "));
                return 1;
            }
        }
    }
}

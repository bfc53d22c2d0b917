// Stand-in for the TTK2 device libraries (power control, GPIO ports, platform control and the
// configuration manager). It is a plain device in memory: no hardware is driven.
using System;
using System.Collections.Generic;
using Intel.SSR.Data.PlatformObject;

namespace Intel.SSR.Data.PlatformObject
{
    /// <summary>
    /// The platform description that the device's own software reads from its configuration file.
    /// </summary>
    public class PlatformObject
    {
    }
}

namespace Intel.SSR.Services.ConfigManager
{
    public class XmlConfigManager
    {
        /// <summary>
        /// The file belongs to the device's own software, so it is named, not read.
        /// </summary>
        public PlatformObject Load(string path)
        {
            return new PlatformObject();
        }
    }

    public static class ConfigManagerInterfaceControl
    {
        public static XmlConfigManager GetXmlInterface()
        {
            return new XmlConfigManager();
        }
    }
}

namespace Intel.SSR.Services.Gpio
{
    public class GpioPort
    {
        public GpioPort(string name, int channel)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    public interface IGpioPort
    {
        void Lock();
        void Unlock();
        void PurgePort();
        void Close();
        uint GPIOGetPins();
        uint GPIOGetMode();
        void GPIOSetPins(ushort pins);
        void GPIOClearPins(ushort pins);
    }

    /// <summary>
    /// One device port: the pins hold what was set and cleared last.
    /// </summary>
    internal class DevicePort : IGpioPort
    {
        private uint _pins;

        public void Lock() { }
        public void Unlock() { }
        public void PurgePort() { }
        public void Close() { }

        public uint GPIOGetPins()
        {
            return _pins;
        }

        public uint GPIOGetMode()
        {
            return _pins;
        }

        public void GPIOSetPins(ushort pins)
        {
            _pins |= pins;
        }

        public void GPIOClearPins(ushort pins)
        {
            _pins &= ~(uint)pins;
        }
    }

    public static class GpioPortInterfaceControl
    {
        private static readonly Dictionary<string, IGpioPort> Ports = new Dictionary<string, IGpioPort>();

        /// <summary>
        /// The same port object is handed out whenever the same port name is asked for.
        /// </summary>
        public static IGpioPort GetThumbKingFtdiDeviceInterface(GpioPort port, object options)
        {
            lock (Ports)
            {
                IGpioPort devicePort;
                if (!Ports.TryGetValue(port.Name, out devicePort))
                {
                    devicePort = new DevicePort();
                    Ports.Add(port.Name, devicePort);
                }
                return devicePort;
            }
        }
    }
}

namespace Intel.SSR.Services.PlatformControl
{
    public interface IPlatformControl
    {
        void PushPower();
        void ReleasePower();
        void PushReset();
        void ReleaseReset();
        void ClearCMOS(int holdTime);
    }

    /// <summary>
    /// Reports each action on one line of standard output.
    /// </summary>
    internal class PlatformControl : IPlatformControl
    {
        public void PushPower() { Console.WriteLine("TTK2: push power"); }
        public void ReleasePower() { Console.WriteLine("TTK2: release power"); }
        public void PushReset() { Console.WriteLine("TTK2: push reset"); }
        public void ReleaseReset() { Console.WriteLine("TTK2: release reset"); }
        public void ClearCMOS(int holdTime) { Console.WriteLine("TTK2: clear CMOS, hold " + holdTime + " ms"); }
    }

    public static class GPIOPlatformControlInterfaceControl
    {
        public static IPlatformControl GetThumbKingDeviceInterface(PlatformObject platform, bool options)
        {
            return new PlatformControl();
        }

        public static void CloseInterface(IPlatformControl platformControl)
        {
        }
    }
}

namespace Intel.SSR.Services.PowerControl
{
    public interface IPowerControl
    {
        bool[] GetStateAllPorts();
        void PortOn(int port);
        void PortOff(int port);
    }

    /// <summary>
    /// Two ports: PortOff drives a port's line high (read as true), PortOn drives it low.
    /// </summary>
    internal class PowerControl : IPowerControl
    {
        private readonly bool[] _lines = new bool[2];

        public bool[] GetStateAllPorts()
        {
            return (bool[])_lines.Clone();
        }

        public void PortOn(int port)
        {
            _lines[port] = false;
        }

        public void PortOff(int port)
        {
            _lines[port] = true;
        }
    }

    public static class PowerControlInterfaceControl
    {
        private static readonly IPowerControl Device = new PowerControl();

        public static IPowerControl GetPowerControlInterface(object options)
        {
            return Device;
        }

        public static void CloseInterface(IPowerControl powerControl)
        {
        }
    }
}

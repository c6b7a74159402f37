// Stand-in for LibreHardwareMonitorLib 0.9.6, which no registry here serves. It holds only the
// members gpu_reader calls. The GPU is a device and is not emulated: Computer.Open finds no
// hardware, so the worker samples nothing.
using System;
using System.Collections.Generic;

namespace LibreHardwareMonitor.Hardware
{
    /// <summary>
    /// Settings store the library reads and writes while it opens hardware.
    /// </summary>
    public interface ISettings
    {
        bool Contains(string name);
        void SetValue(string name, string value);
        string GetValue(string name, string value);
        void Remove(string name);
    }

    public enum ControlMode { Undefined, Software, Default }

    public enum SensorType { Voltage, Current, Power, Clock, Temperature, Load, Frequency, Fan, Control, Level, Factor, Data, SmallData, Throughput }

    public enum HardwareType { Motherboard, Cpu, Memory, GpuNvidia, GpuAmd, GpuIntel, Storage, Network, Psu, Battery, EmbeddedController }

    public interface IControl
    {
        ControlMode ControlMode { get; }
    }

    /// <summary>
    /// Path-like name of a sensor, for example "/gpu-nvidia/0/temperature/0".
    /// </summary>
    public sealed class Identifier
    {
        private readonly string path;

        public Identifier(params string[] names) { path = "/" + string.Join("/", names); }

        public override string ToString() { return path; }
    }

    public interface ISensor
    {
        string Name { get; }
        Identifier Identifier { get; }
        SensorType SensorType { get; }
        float? Value { get; }
        IControl Control { get; }
        TimeSpan ValuesTimeWindow { get; set; }
    }

    public interface IHardware
    {
        string Name { get; }
        HardwareType HardwareType { get; }
        IHardware[] SubHardware { get; }
        ISensor[] Sensors { get; }
        void Update();
    }

    public class Computer
    {
        private readonly List<IHardware> hardware = new List<IHardware>();

        /// <summary>
        /// The settings store is where the real library keeps per-device state; with no device
        /// found it is never consulted.
        /// </summary>
        public Computer(ISettings settings) { }

        public bool IsGpuEnabled { get; set; }
        public bool IsCpuEnabled { get; set; }
        public bool IsMotherboardEnabled { get; set; }
        public bool IsStorageEnabled { get; set; }
        public bool IsPsuEnabled { get; set; }
        public bool IsMemoryEnabled { get; set; }
        public bool IsControllerEnabled { get; set; }
        public bool IsNetworkEnabled { get; set; }
        public bool IsBatteryEnabled { get; set; }
        public bool IsPowerMonitorEnabled { get; set; }

        public IList<IHardware> Hardware { get { return hardware.AsReadOnly(); } }

        /// <summary>
        /// Finds the enabled groups' devices. No device is emulated here, so none is found.
        /// </summary>
        public void Open() { hardware.Clear(); }

        public void Close() { hardware.Clear(); }
    }
}

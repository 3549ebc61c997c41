// Stand-in for LibreHardwareMonitorLib (not served by the package registry). The real library
// reads sensor chips through a kernel driver; this one holds only what LhmSensorSource calls and
// has no driver. On Windows it reads what Windows itself keeps (WindowsLoad.cs): CPU load ("CPU
// Total", "CPU Core Max") and memory ("Memory", "Memory Used", "Memory Available"). Temperatures,
// clocks, fans, power, GPU and disk sensors stay absent; off Windows nothing is found. Replace this
// project with the real package to read the sensor chips.
namespace LibreHardwareMonitor.Hardware;

/// <summary>Hardware families; the names match Core's LhmHardware so the mapping parses them.</summary>
public enum HardwareType
{
    Cpu, GpuNvidia, GpuAmd, GpuIntel, Memory, Motherboard, SuperIO,
    Storage, Network, Battery, Other
}

/// <summary>Sensor types; the names match Core's LhmSensor.</summary>
public enum SensorType
{
    Voltage, Current, Power, Clock, Temperature, Load, Frequency, Fan,
    Flow, Control, Level, Factor, Data, SmallData, Throughput, TimeSpan,
    Energy, Noise, Conductivity, Humidity
}

/// <summary>A device path such as "/amdcpu/0".</summary>
public sealed class Identifier(params string[] parts)
{
    public override string ToString() => "/" + string.Join('/', parts);
}

public interface ISensor
{
    string Name { get; }
    SensorType SensorType { get; }
    float? Value { get; }
}

public interface IHardware
{
    string Name { get; }
    HardwareType HardwareType { get; }
    Identifier Identifier { get; }
    IHardware[] SubHardware { get; }
    ISensor[] Sensors { get; }
    void Update();
}

/// <summary>The machine: the enabled families are searched on Open; this stand-in finds Windows' own CPU and memory figures.</summary>
public sealed class Computer
{
    private readonly List<IHardware> _hardware = [];

    public bool IsCpuEnabled { get; set; }
    public bool IsGpuEnabled { get; set; }
    public bool IsMemoryEnabled { get; set; }
    public bool IsMotherboardEnabled { get; set; }
    public bool IsStorageEnabled { get; set; }
    public bool IsBatteryEnabled { get; set; }
    public bool IsNetworkEnabled { get; set; }

    public IList<IHardware> Hardware => _hardware;

    /// <summary>No driver is loaded here, so only the CPU load and memory that Windows keeps are found, and nothing off Windows.</summary>
    public void Open()
    {
        _hardware.Clear();
        if (!OperatingSystem.IsWindows()) return;
        if (IsCpuEnabled) _hardware.Add(new CpuLoad());
        if (IsMemoryEnabled) _hardware.Add(new MemoryLoad());
    }

    public void Close() => _hardware.Clear();
}

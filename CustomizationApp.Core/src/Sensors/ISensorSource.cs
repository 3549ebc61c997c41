/*
 * Defines a disposable source that returns sensor readings on request, plus enums naming hardware
 * types, sensor types, and the categories and kinds readings carry.
 */
namespace CustomizationApp.Core.Sensors;

public interface ISensorSource : IDisposable
{
    string Name { get; }

    IReadOnlyList<SensorReading> Read();
}

public enum LhmHardware
{
    Cpu, GpuNvidia, GpuAmd, GpuIntel, Memory, Motherboard, SuperIO,
    Storage, Network, Battery, Other
}

public enum LhmSensor
{
    Voltage, Current, Power, Clock, Temperature, Load, Frequency, Fan,
    Flow, Control, Level, Factor, Data, SmallData, Throughput, TimeSpan,
    Energy, Noise, Conductivity, Humidity
}

public enum SensorCategory
{
    Cpu, Gpu, Memory, Storage, Network, Motherboard, Battery, System
}

/// <summary>
/// The temperature warning monitor uses only readings of kind Temperature.
/// </summary>
public enum SensorKind
{
    Load, Temperature, Clock, Power, Voltage, Fan, Data, SmallData,
    Throughput, Level, Count, Duration, Latency, Text
}

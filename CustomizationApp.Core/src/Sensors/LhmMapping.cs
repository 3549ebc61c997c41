namespace CustomizationApp.Core.Sensors;

/// <summary>
/// Maps LibreHardwareMonitor's hardware/sensor enums to the UI's category and kind vocabulary.
/// LHM uses "Control" for manual fan controls (a percentage, effectively a load), so it maps onto
/// the load kind; "TimeSpan" maps onto the duration kind.
/// </summary>
public static class LhmMapping
{
    /// <summary>
    /// Hardware types without a mapping return null so callers can drop them.
    /// </summary>
    public static SensorCategory? Category(LhmHardware hardware) => hardware switch
    {
        LhmHardware.Cpu => SensorCategory.Cpu,
        LhmHardware.GpuNvidia or LhmHardware.GpuAmd or LhmHardware.GpuIntel => SensorCategory.Gpu,
        LhmHardware.Memory => SensorCategory.Memory,
        LhmHardware.Motherboard or LhmHardware.SuperIO => SensorCategory.Motherboard,
        LhmHardware.Storage => SensorCategory.Storage,
        LhmHardware.Battery => SensorCategory.Battery,
        _ => null,
    };

    /// <summary>
    /// Control and Load share one kind, so both report "%". A null result marks a sensor type the
    /// UI has no kind for.
    /// </summary>
    public static (SensorKind Kind, string Unit)? Kind(LhmSensor sensor) => sensor switch
    {
        LhmSensor.Voltage => (SensorKind.Voltage, "V"),
        LhmSensor.Power => (SensorKind.Power, "W"),
        LhmSensor.Clock => (SensorKind.Clock, "MHz"),
        LhmSensor.Temperature => (SensorKind.Temperature, "°C"),
        LhmSensor.Load or LhmSensor.Control => (SensorKind.Load, "%"),
        LhmSensor.Fan => (SensorKind.Fan, "RPM"),
        LhmSensor.Level => (SensorKind.Level, "%"),
        LhmSensor.Data => (SensorKind.Data, "GB"),
        LhmSensor.SmallData => (SensorKind.SmallData, "MB"),
        LhmSensor.Throughput => (SensorKind.Throughput, "B/s"),
        LhmSensor.TimeSpan => (SensorKind.Duration, "s"),
        _ => null,
    };
}

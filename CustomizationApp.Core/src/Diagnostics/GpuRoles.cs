namespace CustomizationApp.Core.Diagnostics;

/// <summary>
/// One video adapter and its role-mapped readings.
/// A null role means no matching sensor.
/// </summary>
public sealed record GpuRoles(
    string HardwareId,
    string HardwareName,
    int? Load,
    int? Temp,
    int? Hotspot,
    int? VramUsed,
    int? VramTotal,
    int? Power);

/// <summary>One drive and its role-mapped readings (null role = no sensor).</summary>
public sealed record DiskRoles(
    string HardwareId,
    string HardwareName,
    int? Activity,
    int? Temp,
    int? Read,
    int? Write);

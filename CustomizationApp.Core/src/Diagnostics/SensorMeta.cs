using CustomizationApp.Core.Sensors;

namespace CustomizationApp.Core.Diagnostics;

/// <summary>
/// Описание датчика, снятое один раз — чтобы каждый мгновенный снимок не таскал
/// длинное имя (оно повторяется в каждой строке, а их сотни на длинной записи).
/// </summary>
public sealed record SensorMeta(
    string Id, string Name, string Unit, SensorCategory Category, SensorKind Kind,
    string? HardwareId, string? HardwareName)
{
    /// <summary>
    /// Copies the descriptive fields once, so samples can reference this by Id instead of repeating
    /// the name.
    /// </summary>
    public static SensorMeta From(SensorReading r) =>
        new(r.Id, r.Name, r.Unit, r.Category, r.Kind, r.HardwareId, r.HardwareName);
}

/// <summary>
/// Ping and loss are nullable, so a sample can hold traffic without them.
/// </summary>
public sealed record NetSample(double DownBps, double UpBps, double? PingMs, double? LossPercent);

public sealed record TopProc(int Pid, string Name, double CpuPercent, long RamBytes);

/// <summary>
/// Only network use may be absent; CPU, RAM and GPU always carry a value.
/// </summary>
public sealed record TargetSample(double CpuPercent, long RamBytes, double GpuPercent, double? NetBps);

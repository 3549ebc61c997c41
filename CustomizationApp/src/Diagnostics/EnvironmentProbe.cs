using System.Management;
using System.Runtime.InteropServices;
using CustomizationApp.Core.Diagnostics;
using CustomizationApp.Core.Sensors;
using CustomizationApp.SystemSettings;
using CustomizationApp.Updates;
using Microsoft.Win32;

namespace CustomizationApp.Diagnostics;

/// <summary>
/// What a measurement ran under (rights, drivers, power) and the PC it ran on, stored with every
/// diagnosis so two runs can be compared fairly.
/// </summary>
public static class EnvironmentProbe
{
    [StructLayout(LayoutKind.Sequential)]
    private struct SYSTEM_POWER_STATUS
    {
        public byte ACLineStatus, BatteryFlag, BatteryLifePercent, SystemStatusFlag;
        public int BatteryLifeTime, BatteryFullLifeTime;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetSystemPowerStatus(out SYSTEM_POWER_STATUS status);

    public static MeasureEnvironment Read(bool etwRunning)
    {
        string? plan;
        try { plan = PowerPlanService.List().FirstOrDefault(p => p.Active)?.Name; }
        catch (Exception) { plan = null; } // powercfg unavailable: the plan stays unknown
        return new MeasureEnvironment(Environment.IsPrivilegedProcess, PawnIoInstalled(), etwRunning, plan,
            OnBattery(), UpdateService.CurrentVersion);
    }

    /// <summary>The PawnIO driver gives the sensor library access to the chips; it is a kernel service.</summary>
    private static bool PawnIoInstalled()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\PawnIO");
            return key is not null;
        }
        catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            return false;
        }
    }

    /// <summary>True on battery, false on mains, null when Windows does not know.</summary>
    public static bool? OnBattery() =>
        GetSystemPowerStatus(out var s) ? s.ACLineStatus switch { 0 => true, 1 => false, _ => null } : null;

    /// <summary>The PC from WMI; where WMI gives nothing, the sensors' hardware names stand in.</summary>
    public static PcInfo Pc(IReadOnlyList<SensorReading> latest)
    {
        IReadOnlyList<string> Hardware(SensorCategory c) =>
            latest.Where(r => r.Category == c).Select(r => r.HardwareName).Distinct().ToList();

        var cpu = Query("SELECT Name, NumberOfCores, NumberOfLogicalProcessors FROM Win32_Processor");
        var gpus = Query("SELECT Name FROM Win32_VideoController").Select(o => Text(o["Name"])).Where(n => n.Length > 0).ToList();
        var ram = Query("SELECT Capacity, ConfiguredClockSpeed, Speed FROM Win32_PhysicalMemory");
        var disks = Query("SELECT Model FROM Win32_DiskDrive").Select(o => Text(o["Model"])).Where(n => n.Length > 0).ToList();
        var os = Query("SELECT Caption, Version FROM Win32_OperatingSystem").FirstOrDefault();

        var capacity = ram.Sum(o => Number(o["Capacity"]) ?? 0);
        var mhz = ram.Select(o => Number(o["ConfiguredClockSpeed"]) ?? Number(o["Speed"])).FirstOrDefault(v => v > 0);
        return new PcInfo(
            cpu.Select(o => Text(o["Name"])).FirstOrDefault(n => n.Length > 0) ?? Hardware(SensorCategory.Cpu).FirstOrDefault() ?? "",
            (int)cpu.Sum(o => Number(o["NumberOfCores"]) ?? 0),
            cpu.Count > 0 ? (int)cpu.Sum(o => Number(o["NumberOfLogicalProcessors"]) ?? 0) : Environment.ProcessorCount,
            gpus.Count > 0 ? gpus : Hardware(SensorCategory.Gpu),
            capacity > 0 ? Math.Round(capacity / (1024d * 1024 * 1024), 1) : null,
            mhz,
            disks.Count > 0 ? disks : Hardware(SensorCategory.Storage),
            os is null ? Environment.OSVersion.VersionString : $"{Text(os["Caption"])} {Text(os["Version"])}".Trim());
    }

    private static List<ManagementBaseObject> Query(string wql)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(wql);
            return searcher.Get().Cast<ManagementBaseObject>().ToList();
        }
        catch (Exception) { return []; } // WMI unavailable: the sensor names stand in
    }

    private static string Text(object? value) => (value as string ?? "").Trim();

    private static double? Number(object? value) => value is null ? null : Convert.ToDouble(value);
}

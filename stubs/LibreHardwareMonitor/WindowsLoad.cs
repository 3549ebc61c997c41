// Part of the stand-in for LibreHardwareMonitorLib: the CPU load and memory figures that Windows
// itself keeps, read without the library's kernel driver. Chip readings (temperatures, clocks,
// fans, power, GPU and disk sensors) need that driver and are not here.
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace LibreHardwareMonitor.Hardware;

internal sealed class Sensor(string name, SensorType type) : ISensor
{
    public string Name => name;
    public SensorType SensorType => type;
    public float? Value { get; set; }
}

/// <summary>
/// "CPU Total" from GetSystemTimes and "CPU Core Max", the busiest logical processor, from
/// NtQuerySystemInformation; both over the time between two Update calls, so the first gives no
/// value. Per-core loads are left to the performance counters.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class CpuLoad : IHardware
{
    private const int SystemProcessorPerformanceInformation = 8;
    private const int StatusSuccess = 0;

    private readonly Sensor _total = new("CPU Total", SensorType.Load);
    private readonly Sensor _coreMax = new("CPU Core Max", SensorType.Load);
    private (long Idle, long Busy)? _lastTotal;
    private (long Idle, long Busy)[] _lastCores = [];

    public CpuLoad()
    {
        Sensors = [_total, _coreMax];
        using var key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0");
        Name = (key?.GetValue("ProcessorNameString") as string)?.Trim() is { Length: > 0 } n ? n : "CPU";
    }

    public string Name { get; }
    public HardwareType HardwareType => HardwareType.Cpu;
    public Identifier Identifier { get; } = new("cpu", "0");
    public IHardware[] SubHardware => [];
    public ISensor[] Sensors { get; }

    public void Update()
    {
        // Kernel time includes idle time, so busy is kernel plus user less idle.
        (long Idle, long Busy)? total = GetSystemTimes(out var idle, out var kernel, out var user)
            ? (idle.Ticks, kernel.Ticks + user.Ticks - idle.Ticks)
            : null;
        _total.Value = Percent(_lastTotal, total);
        _lastTotal = total;

        // The call reports the processors of the calling thread's group, which holds at most 64.
        var info = new SYSTEM_PROCESSOR_PERFORMANCE_INFORMATION[64];
        var cores = NtQuerySystemInformation(SystemProcessorPerformanceInformation, info,
                Marshal.SizeOf<SYSTEM_PROCESSOR_PERFORMANCE_INFORMATION>() * info.Length, out var length) == StatusSuccess
            ? info.Take(length / Marshal.SizeOf<SYSTEM_PROCESSOR_PERFORMANCE_INFORMATION>())
                .Select(p => (p.IdleTime, p.KernelTime + p.UserTime - p.IdleTime)).ToArray()
            : [];
        _coreMax.Value = cores.Length == _lastCores.Length
            ? cores.Select((c, i) => Percent(_lastCores[i], c)).Max()
            : null;
        _lastCores = cores;
    }

    /// <summary>Busy share of the time that passed; null without two readings or with no time between.</summary>
    private static float? Percent((long Idle, long Busy)? before, (long Idle, long Busy)? now)
    {
        if (before is not { } b || now is not { } n) return null;
        var busy = n.Busy - b.Busy;
        var all = busy + n.Idle - b.Idle;
        return all <= 0 ? null : (float)Math.Clamp(100.0 * busy / all, 0, 100);
    }

    /// <summary>FILETIME: a count of 100 ns intervals split into two 32-bit halves.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct FILETIME
    {
        public uint dwLowDateTime;
        public uint dwHighDateTime;
        public readonly long Ticks => (long)dwHighDateTime << 32 | dwLowDateTime;
    }

    /// <summary>One entry per logical processor; times in 100 ns, kernel time including idle.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct SYSTEM_PROCESSOR_PERFORMANCE_INFORMATION
    {
        public long IdleTime;
        public long KernelTime;
        public long UserTime;
        public long Reserved1_0;
        public long Reserved1_1;
        public uint Reserved2;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetSystemTimes(out FILETIME idleTime, out FILETIME kernelTime, out FILETIME userTime);

    [DllImport("ntdll.dll")]
    private static extern int NtQuerySystemInformation(int systemInformationClass,
        [Out] SYSTEM_PROCESSOR_PERFORMANCE_INFORMATION[] systemInformation, int systemInformationLength, out int returnLength);
}

/// <summary>"Memory" (load in percent), "Memory Used" and "Memory Available" (GB) from GlobalMemoryStatusEx.</summary>
[SupportedOSPlatform("windows")]
internal sealed class MemoryLoad : IHardware
{
    private const double Gb = 1024d * 1024 * 1024;

    private readonly Sensor _load = new("Memory", SensorType.Load);
    private readonly Sensor _used = new("Memory Used", SensorType.Data);
    private readonly Sensor _available = new("Memory Available", SensorType.Data);

    public MemoryLoad() => Sensors = [_load, _used, _available];

    public string Name => "Total Memory";
    public HardwareType HardwareType => HardwareType.Memory;
    public Identifier Identifier { get; } = new("ram");
    public IHardware[] SubHardware => [];
    public ISensor[] Sensors { get; }

    public void Update()
    {
        var status = new MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf<MEMORYSTATUSEX>() };
        var ok = GlobalMemoryStatusEx(ref status);
        _load.Value = ok ? status.dwMemoryLoad : null;
        _used.Value = ok ? (float)((status.ullTotalPhys - status.ullAvailPhys) / Gb) : null;
        _available.Value = ok ? (float)(status.ullAvailPhys / Gb) : null;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MEMORYSTATUSEX
    {
        public uint dwLength;
        public uint dwMemoryLoad;
        public ulong ullTotalPhys;
        public ulong ullAvailPhys;
        public ulong ullTotalPageFile;
        public ulong ullAvailPageFile;
        public ulong ullTotalVirtual;
        public ulong ullAvailVirtual;
        public ulong ullAvailExtendedVirtual;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX buffer);
}

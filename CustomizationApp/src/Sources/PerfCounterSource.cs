using System.Diagnostics;
using CustomizationApp.Core.Sensors;
using Management = System.Management;

namespace CustomizationApp.Sources;

/// <summary>
/// The floor that works without admin: per-core CPU, RAM detail, and
/// system counters from performance counters.
/// </summary>
public sealed class PerfCounterSource : ISensorSource, IDisposable
{
    private const string Hw = "windows";
    private readonly List<(PerformanceCounter Counter, int Core)> _cores = new();
    private readonly PerformanceCounter? _processes, _threads, _uptime, _cache, _pagefile;
    private readonly double? _ramMhz;

    public PerfCounterSource()
    {
        try
        {
            // Instances are named "group,core" (e.g. "0,17"). Order cores by group, then core,
            // so the core index is stable across processor groups.
            var names = new PerformanceCounterCategory("Processor Information").GetInstanceNames()
                .Where(n => !n.Contains("_Total"))
                .Select(n => (Name: n, Parts: n.Split(',')))
                .Where(x => x.Parts.Length == 2 && int.TryParse(x.Parts[0], out _) && int.TryParse(x.Parts[1], out _))
                .OrderBy(x => int.Parse(x.Parts[0]))
                .ThenBy(x => int.Parse(x.Parts[1]))
                .ToList();
            // Core numbers are positions in the sorted list, so group 1's first core follows the
            // last core of group 0.
            for (var i = 0; i < names.Count; i++)
                _cores.Add((new PerformanceCounter("Processor Information", "% Processor Utility", names[i].Name), i));
        }
        catch (Exception) { } // category missing or access denied: cores stay empty

        _processes = TryCounter("System", "Processes");
        _threads = TryCounter("System", "Threads");
        _uptime = TryCounter("System", "System Up Time");
        _cache = TryCounter("Memory", "Cache Bytes");
        _pagefile = TryCounter("Paging File", "% Usage", "_Total");
        _ramMhz = ReadRamSpeed();
    }

    public string Name => "PerfCounters";

    public IReadOnlyList<SensorReading> Read()
    {
        var list = new List<SensorReading>();

        foreach (var (counter, core) in _cores)
            list.Add(Make(SensorCategory.Cpu, SensorKind.Load, $"Core {core} Utility",
                Next(counter) is { } v ? Math.Min(v, 100) : null, "%"));

        list.Add(Make(SensorCategory.System, SensorKind.Count, "Processes", Next(_processes), ""));
        list.Add(Make(SensorCategory.System, SensorKind.Count, "Threads", Next(_threads), ""));
        // The value is reported in seconds, as the unit says.
        list.Add(Make(SensorCategory.System, SensorKind.Duration, "Uptime", Next(_uptime), "s"));

        list.Add(Make(SensorCategory.Memory, SensorKind.Data, "Cache",
            Next(_cache) is { } cb ? cb / 1024 / 1024 / 1024 : null, "GB"));
        list.Add(Make(SensorCategory.Memory, SensorKind.Load, "Pagefile Usage",
            Next(_pagefile), "%"));
        list.Add(Make(SensorCategory.Memory, SensorKind.Clock, "Memory Speed", _ramMhz, "MHz"));

        return list;
    }

    /// <summary>
    /// All readings use instance 0 and the fixed "windows" identifier, so ids depend only on
    /// category, kind and name.
    /// </summary>
    private static SensorReading Make(SensorCategory c, SensorKind k, string name, double? v, string unit)
        => new(SensorIds.Make(c, 0, k, name), Hw, "Windows", c, k, name, v, unit);

    private static double? Next(PerformanceCounter? c)
    {
        if (c is null) return null;
        // A failing counter yields null for this read only and is retried on the next one.
        try { return c.NextValue(); }
        catch (Exception) { return null; } // instance went away or access denied: skip this read
    }

    private static PerformanceCounter? TryCounter(string category, string counter, string instance = "")
    {
        try
        {
            var c = new PerformanceCounter(category, counter, instance, readOnly: true);
            // The first NextValue of a rate counter returns 0, so priming it here makes the first
            // Read meaningful; per-core counters are not primed.
            c.NextValue(); // prime the first read
            return c;
        }
        catch (Exception) { return null; } // counter not installed on this system
    }

    /// <summary>Configured RAM clock via WMI; null if the module doesn't report a useful value.</summary>
    private static double? ReadRamSpeed()
    {
        try
        {
            using var searcher = new Management.ManagementObjectSearcher(
                "SELECT ConfiguredClockSpeed, Speed FROM Win32_PhysicalMemory");
            foreach (var m in searcher.Get().Cast<Management.ManagementObject>())
            {
                // ConfiguredClockSpeed is preferred; Speed is used only when it is null.
                var speed = m["ConfiguredClockSpeed"] ?? m["Speed"];
                // Returns the first module with a positive value; zero or missing speeds are
                // skipped.
                if (speed is not null && Convert.ToDouble(speed) > 0)
                    return Convert.ToDouble(speed);
            }
        }
        catch (Exception) { } // WMI unavailable: treat as no memory-speed reading
        return null;
    }

    public void Dispose()
    {
        foreach (var (counter, _) in _cores) counter.Dispose();
        _processes?.Dispose(); _threads?.Dispose(); _uptime?.Dispose();
        _cache?.Dispose(); _pagefile?.Dispose();
    }
}

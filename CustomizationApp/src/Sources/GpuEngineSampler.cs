using System.Diagnostics;
using CustomizationApp.Core.Sensors;

namespace CustomizationApp.Sources;

/// <summary>
/// GPU use per process from the "GPU Engine" performance counters. Like Task Manager, a process's
/// figure is its busiest engine type (3D, copy, video decode, ...), summed over its engines of that type.
/// </summary>
public sealed class GpuEngineSampler
{
    /// <summary>Counters are kept between samples: a rate counter needs its previous reading.</summary>
    private readonly Dictionary<string, PerformanceCounter> _counters = new();

    public IReadOnlyDictionary<int, double> SampleByPid()
    {
        string[] instances;
        try { instances = new PerformanceCounterCategory("GPU Engine").GetInstanceNames(); }
        catch (Exception) { return new Dictionary<int, double>(); } // no GPU counters on this system

        var live = new HashSet<string>(instances);
        foreach (var gone in _counters.Keys.Where(k => !live.Contains(k)).ToList())
        {
            _counters[gone].Dispose();
            _counters.Remove(gone);
        }

        var byEngine = new Dictionary<(int Pid, string Engine), double>();
        foreach (var instance in instances)
        {
            if (!GpuEngineName.TryParse(instance, out var pid, out var engine)) continue;
            try
            {
                if (!_counters.TryGetValue(instance, out var counter))
                    _counters[instance] = counter = new PerformanceCounter("GPU Engine", "Utilization Percentage", instance, readOnly: true);
                byEngine[(pid, engine)] = byEngine.GetValueOrDefault((pid, engine)) + counter.NextValue();
            }
            catch (Exception) { } // the engine went away between listing and reading
        }
        return byEngine.GroupBy(e => e.Key.Pid).ToDictionary(g => g.Key, g => Math.Min(100, g.Max(e => e.Value)));
    }
}

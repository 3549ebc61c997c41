using System.Text.RegularExpressions;
using CustomizationApp.Core.Sensors;

namespace CustomizationApp.Core.Diagnostics;

/// <summary>
/// Logical role → raw index in the sensor input array. Roles are found
/// by meaning (category/kind/name), never by hardcoded position, so the mapping
/// keeps working across CPU/GPU shapes. Indices are only valid for the array
/// the sensors were enumerated from.
/// </summary>
public sealed partial record SensorRoles(
    int? CpuTotal,
    int? CpuCoreMax,
    int? CpuTemp,
    IReadOnlyList<int> CpuClocks,
    int? CpuPower,
    int? RamLoad,
    int? RamUsed,
    int? Pagefile,
    IReadOnlyList<GpuRoles> Gpus,
    string? PrimaryGpuId,
    IReadOnlyList<DiskRoles> Disks)
{
    public static SensorRoles Resolve(IReadOnlyList<SensorMeta> sensors)
    {
        // Pairs every sensor with its position in the input so each role stores the raw index, not
        // the sensor itself.
        var all = sensors.Select((m, i) => (m, i)).ToList();
        // Returns the first match in input order, or null when none matches, because
        // FirstOrDefault over int? yields null.
        int? Find(Func<SensorMeta, bool> @is) =>
            all.Where(x => @is(x.m)).Select(x => (int?)x.i).FirstOrDefault();

        // CPU temperature: prefer Package / Tctl / Tdie, then Core Max, then any
        // CPU temperature, but never a distance-to-TjMax sensor.
        var cpuTemps = all.Where(x =>
            IsCpu(x.m) && x.m.Kind == SensorKind.Temperature && !Has(x.m, "distance"))
            .ToList();
        // Each fallback runs only when the tier before it found nothing, so a "Core Max" sensor is
        // used only without Package, Tctl or Tdie; null when the CPU has no usable temperature.
        int? cpuTemp =
            cpuTemps.Where(x => Has(x.m, "package") || Has(x.m, "tctl") || Has(x.m, "tdie"))
                    .Select(x => (int?)x.i).FirstOrDefault()
            ?? cpuTemps.Where(x => Has(x.m, "core max")).Select(x => (int?)x.i).FirstOrDefault()
            ?? cpuTemps.Select(x => (int?)x.i).FirstOrDefault();

        // System memory: prefer the "Memory" load on the "Total Memory" hardware,
        // otherwise any "Memory" load of a non-virtual memory group.
        int? ramTotal = Find(m => IsSystemMemory(m) && m.Kind == SensorKind.Load && m.Name == "Memory"
                               && m.HardwareName == "Total Memory")
                     ?? Find(m => IsSystemMemory(m) && m.Kind == SensorKind.Load && m.Name == "Memory");
        int? ramUsed = Find(m => IsSystemMemory(m) && m.Kind == SensorKind.Data && m.Name == "Memory Used");

        // Groups by HardwareId so two cards with the same model name stay separate; group order
        // follows each card's first sensor in the input.
        var gpus = all.Where(x => x.m.Category == SensorCategory.Gpu)
            .GroupBy(x => x.m.HardwareId)
            .Select(g =>
            {
                // All sensors in a group share the hardware, so the first one's name stands for
                // the card; a sensor read back without a name gives an empty one.
                string name = g.First().m.HardwareName ?? "";
                // Each role takes the first matching sensor of this card only; the ?? chains below
                // fall back to looser matches.
                int? Pick(Func<SensorMeta, bool> p) => g.Where(x => p(x.m)).Select(x => (int?)x.i).FirstOrDefault();
                return new GpuRoles(
                    g.Key, name,
                    Pick(m => m.Kind == SensorKind.Load && m.Name == "GPU Core") ?? Pick(m => m.Kind == SensorKind.Load && m.Name == "D3D 3D"),
                    Pick(m => m.Kind == SensorKind.Temperature && m.Name == "GPU Core") ?? Pick(m => m.Kind == SensorKind.Temperature && !Has(m, "hot spot")),
                    Pick(m => m.Kind == SensorKind.Temperature && Has(m, "hot spot")),
                    Pick(m => m.Name == "GPU Memory Used"),
                    Pick(m => m.Name == "GPU Memory Total"),
                    Pick(m => m.Kind == SensorKind.Power && Has(m, "package")) ?? Pick(m => m.Kind == SensorKind.Power));
            })
            .ToList();
        // Prefers the first GPU whose name does not match Integrated(), so a dedicated card wins
        // over an iGPU; falls back to the first GPU of any kind, and stays null only when no GPU
        // sensors exist.
        var primaryGpu = gpus.FirstOrDefault(g => !Integrated().IsMatch(g.HardwareName))
                         ?? gpus.FirstOrDefault();

        // One DiskRoles per storage device, built the same way as the GPUs; any role may be null.
        var disks = all.Where(x => x.m.Category == SensorCategory.Storage)
            .GroupBy(x => x.m.HardwareId)
            .Select(g =>
            {
                int? Pick(Func<SensorMeta, bool> p) => g.Where(x => p(x.m)).Select(x => (int?)x.i).FirstOrDefault();
                return new DiskRoles(
                    g.Key, g.First().m.HardwareName ?? "",
                    Pick(m => m.Kind == SensorKind.Load && m.Name == "Total Activity"),
                    Pick(m => m.Kind == SensorKind.Temperature),
                    Pick(m => m.Kind == SensorKind.Throughput && Has(m, "read")),
                    Pick(m => m.Kind == SensorKind.Throughput && Has(m, "write")));
            })
            .ToList();

        return new SensorRoles(
            Find(m => IsCpu(m) && m.Kind == SensorKind.Load && m.Name == "CPU Total"),
            Find(m => IsCpu(m) && m.Kind == SensorKind.Load && m.Name == "CPU Core Max"),
            cpuTemp,
            // Exclude the "CPU Bus" clock (BCLK)—it's a fixed system clock,
            // not a CPU frequency.
            all.Where(x => IsCpu(x.m) && x.m.Kind == SensorKind.Clock && !Has(x.m, "bus")).Select(x => x.i).ToList(),
            Find(m => IsCpu(m) && m.Kind == SensorKind.Power && Has(m, "package")) ?? Find(m => IsCpu(m) && m.Kind == SensorKind.Power),
            ramTotal, ramUsed,
            Find(m => m.Category == SensorCategory.Memory && m.Name == "Pagefile Usage"),
            gpus, primaryGpu?.HardwareId, disks);
    }

    // Hardware names that mark an integrated GPU: any Intel GPU, or Radeon
    // graphics without a model name.
    [GeneratedRegex("intel|radeon\\(tm\\) graphics|radeon graphics", RegexOptions.IgnoreCase)]
    private static partial Regex Integrated();

    /// <summary>
    /// Matches a substring of the sensor name ignoring case, so "package" also finds "CPU Package".
    /// </summary>
    private static bool Has(SensorMeta m, string s) => m.Name.Contains(s, StringComparison.OrdinalIgnoreCase);
    private static bool IsCpu(SensorMeta m) => m.Category == SensorCategory.Cpu;
    /// <summary>
    /// Leaves out any memory hardware with "Virtual" in its name, so a virtual memory load is never
    /// taken as RAM use; memory without a hardware name counts as system memory.
    /// </summary>
    private static bool IsSystemMemory(SensorMeta m) =>
        m.Category == SensorCategory.Memory && m.HardwareName?.Contains("Virtual", StringComparison.OrdinalIgnoreCase) != true;
}

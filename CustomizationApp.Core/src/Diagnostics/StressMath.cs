using System;
using System.Collections.Generic;
using System.Linq;

namespace CustomizationApp.Core.Diagnostics;

/// Lauftest-Mathematik.
public static class StressMath
{
    /// Einrechenphase in Sekunden.
    public const int WarmupSeconds = 5;

    private const int Iterations = 4096;

    /// <summary>
    /// Fixed CPU work per call; seed | 1 keeps the xorshift state non-zero, since zero would stay
    /// zero.
    /// </summary>
    public static long WorkUnit(long seed)
    {
        var x = (ulong)(seed | 1);
        double acc = 0;
        for (var i = 0; i < Iterations; i++)
        {
            x ^= x << 13; x ^= x >> 7; x ^= x << 17;
            acc += Math.Sqrt((x & 0xFFFF) + 1.0) * 1.000001;
        }
        // Mixing in acc keeps the floating-point work from being dropped as unused.
        return (long)x ^ (long)acc;
    }

    /// Scorekern: Mittel der pro Sekunde gemessenen Einheiten, Einrechenphase und
    /// Abbruchindex ausgeschlossen; beides exklusiv. null, wenn kein Sample zaehlt.
    public static double? Score(IReadOnlyList<long?> unitsPerSecond, int? abortIndex)
    {
        // abortIndex is exclusive; a value beyond the list is clamped to its length.
        var end = Math.Min(abortIndex ?? unitsPerSecond.Count, unitsPerSecond.Count);
        var counted = new List<double>();
        // The first WarmupSeconds entries never count; with fewer entries the score is null.
        for (var i = WarmupSeconds; i < end; i++)
            if (unitsPerSecond[i] is { } r) counted.Add(r);
        return counted.Count == 0 ? null : counted.Average();
    }

    /// Einheiten pro Sekunde je Sample: gemeldete Einheiten geteilt durch die
    /// Zeitdifferenz zum vorigen Sample. null, wo keine Einheiten oder keine
    /// positive Zeitdifferenz vorliegen.
    public static IReadOnlyList<long?> Rates(IReadOnlyList<Sample> samples)
    {
        var rates = new long?[samples.Count];
        for (var i = 0; i < samples.Count; i++)
        {
            // The first sample is measured from time 0, so its timestamp is assumed relative to
            // the run start.
            var dt = samples[i].T - (i == 0 ? 0L : samples[i - 1].T);
            // Example: 500 units over dt = 250 ms gives 2000 units per second.
            rates[i] = samples[i].StressUnits is { } units && dt > 0
                ? (long)Math.Round(units * 1000.0 / dt)
                : null;
        }
        return rates;
    }

    /// Sicherheitsgrenze fuer die CPU-Temperatur, hoechstens 100 °C.
    public static double SafetyLimitC(double cpuTempWarnC) => Math.Min(cpuTempWarnC + 5, 100);

    /// <summary>
    /// A run without load may take 30 minutes; without a CPU temperature sensor CPU runs stop after 2
    /// minutes.
    /// </summary>
    public static int MaxDurationS(LoadKind load, bool hasCpuTemp) =>
        load == LoadKind.None ? 1800 : (hasCpuTemp ? 600 : 120);

    /// Thread-Anzahl aus den logischen Prozessoren.
    public static int Threads(LoadKind load, int logicalCores) => load switch
    {
        LoadKind.CpuFull => logicalCores,
        LoadKind.CpuHalf => (logicalCores + 1) / 2,
        _ => 0,
    };

    public static StressResult Result(LoadKind load, int threads,
        IReadOnlyList<SensorMeta> sensors, IReadOnlyList<Sample> samples,
        double cpuTempWarnC, int? abortIndex, string? abortReason)
    {
        var roles = SensorRoles.Resolve(sensors);
        // Only samples before the abort count for temperature, clock, power and throttle.
        var window = samples.Take(abortIndex ?? samples.Count).ToList();
        var clockAvg = Series.Of(window, s => AvgSelected(s, roles.CpuClocks));
        var temp = Series.Of(window, s => Val(s, roles.CpuTemp));
        static double? Val(Sample s, int? i) => i is { } x && x < s.V.Length ? s.V[x] : null;
        var maxClock = clockAvg.Max() ?? 0;
        // Throttle seconds: samples at or above the warning temperature whose clock is below 85 %
        // of the peak average clock. With no clock data maxClock is 0 and no sample counts.
        var throttle = (double)window.Count(s =>
            Val(s, roles.CpuTemp) >= cpuTempWarnC &&
            AvgSelected(s, roles.CpuClocks) is { } c && c < 0.85 * maxClock);
        // Rates uses all samples so each rate has its preceding timestamp; Score applies
        // abortIndex itself.
        return new StressResult(load, threads, Score(Rates(samples), abortIndex),
            temp.Max(), temp.Mean(), clockAvg.Mean(),
            Series.Of(window, s => Val(s, roles.CpuPower)).Mean(), throttle, abortReason);
    }

    /// Mittel ueber die gewaehlten Indizes; null, wenn keiner bestueckt ist.
    private static double? AvgSelected(Sample s, IReadOnlyList<int> indices)
    {
        var vals = indices.Select(i => i < s.V.Length ? s.V[i] : null).Where(v => v is not null).Select(v => v!.Value).ToList();
        return vals.Count == 0 ? null : vals.Average();
    }
}

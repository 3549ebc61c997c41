/*
 * Builds the details record of a diagnosis run from its raw samples and sensor metadata. It
 * resolves which value index serves which sensor role, counts valid against total values for each
 * monitored quantity, counts gaps in the sample series, and formats a one-line localized summary.
 */
namespace CustomizationApp.Core.Diagnostics;

using CustomizationApp.Core.Localization;

/// <summary>
/// Souhrnný řádek detailů. Mezery se počítají přes <c>Series.Gaps</c>.
/// </summary>
public static class DetailsBuilder
{
    /// <summary>
    /// Unknown statuses fall back to the enum name.
    /// </summary>
    public static string StatusText(DiagnosisStatus s) => s switch
    {
        DiagnosisStatus.Completed => Texts.T("status.completed"),
        DiagnosisStatus.StoppedEarly => Texts.T("status.stoppedEarly"),
        DiagnosisStatus.Interrupted => Texts.T("status.interrupted"),
        DiagnosisStatus.StressAborted => Texts.T("status.stressAborted"),
        _ => s.ToString(),
    };

    /// <summary>Skutečná délka (v s) podle posledního vzorku. T je offset v ms.</summary>
    public static double ActualSeconds(IReadOnlyList<Sample> samples)
        => samples.Count == 0 ? 0 : samples[^1].T / 1000.0 + 1.0;

    public static DiagnosisDetails Build(
        DiagnosisConfig c, DiagnosisStatus status, IReadOnlyList<SensorMeta> sensors, IReadOnlyList<Sample> samples,
        MeasureEnvironment env, PcInfo pc, double? overheadCpuPercent)
    {
        var roles = SensorRoles.Resolve(sensors);
        // Gives null when a role has no index or the index is past this sample's value array. Such
        // samples then count as invalid instead of throwing.
        static double? V(Sample s, int? i) => i is int ix && ix < s.V.Length ? s.V[ix] : null;
        // When no GPU matches the primary id, the GPU entries get only null values.
        var primaryGpu = roles.Gpus.FirstOrDefault(g => g.HardwareId == roles.PrimaryGpuId);

        Availability Counted(string label, Func<Sample, double?> sel)
        {
            var sr = Series.Of(samples, sel);
            return new Availability(label, sr.Valid, sr.Total);
        }

        // CPU load must stay first, because Comparison.Compare reads the first entry as CPU load.
        var availability = new List<Availability>
        {
            Counted(Texts.T("av.cpuLoad"), s => V(s, roles.CpuTotal)),
            Counted(Texts.T("av.cpuTemp"), s => V(s, roles.CpuTemp)),
            Counted(Texts.T("av.cpuClock"), s => roles.CpuClocks.Count > 0 ? V(s, roles.CpuClocks[0]) : null),
            Counted("GPU", s => V(s, primaryGpu?.Load)),
            Counted(Texts.T("av.gpuTemp"), s => V(s, primaryGpu?.Temp)),
            Counted(Texts.T("av.memory"), s => V(s, roles.RamLoad)),
        };
        // Adds one entry for each resolved disk.
        availability.AddRange(roles.Disks.Select(d => Counted(Texts.T("av.disk", d.HardwareName), s => V(s, d.Activity))));
        availability.Add(Counted(Texts.T("av.network"), s => s.Net?.DownBps));
        availability.Add(Counted("Ping", s => s.Net?.PingMs));
        // The target-process entry exists only when the config has a target.
        if (c.Target is not null)
            availability.Add(Counted(Texts.T("av.target"), s => s.Target?.CpuPercent));

        var (gaps, gapSeconds) = Series.Gaps(samples);
        // Coverage text is "valid/total", e.g. "118/120".
        string Cov(Func<Sample, double?> sel) { var sr = Series.Of(samples, sel); return $"{sr.Valid}/{sr.Total}"; }
        var firstDisk = roles.Disks.FirstOrDefault();
        // The singular text key is used only for a count of exactly 1.
        var line = Texts.T("details.line",
            StatusText(status), Texts.T(samples.Count == 1 ? "details.samples1" : "details.samplesN", samples.Count),
            Texts.T(gaps == 1 ? "details.gaps1" : "details.gapsN", gaps),
            Cov(s => V(s, roles.CpuTotal)), Cov(s => V(s, roles.RamLoad)), Cov(s => V(s, firstDisk?.Activity)));

        // Keeps both the planned duration and the actual one, e.g. a last sample at 59000 ms gives
        // 60 s.
        return new DiagnosisDetails(c.DurationS, ActualSeconds(samples), status, samples.Count, gaps, gapSeconds,
            availability, env, pc, overheadCpuPercent, line);
    }
}

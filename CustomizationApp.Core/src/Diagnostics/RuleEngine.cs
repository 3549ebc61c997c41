/*
 * Evaluates recorded sensor samples against fixed rules and turns every stretch where a rule's
 * condition holds into a localized finding, then condenses the findings into a one-line
 * conclusion. Evaluate resolves which channel index plays which role, builds a value series per
 * rule from the samples, and lets Series.Spans cut out the matching stretches. Every rule goes
 * through the local Report, which drops rules without spans and marks spans that lie near a user
 * marker. After the hardware and process rules, markers that no indication explains become
 * findings of their own, so that rule must run last.
 */
using System.Globalization;
using CustomizationApp.Core.Localization;

namespace CustomizationApp.Core.Diagnostics;

/// <summary>
/// Regelmodul: wertet Serien, Marker und das
/// Diagnose-Ziel aus und liefert Befunde plus Kurzfazit. Bewertet NIE "falsch" —
/// nur begruendbare Beobachtungen mit Indiz-Vokabular. Rein & deterministisch.
/// </summary>
public static class RuleEngine
{
    /// <summary>Marker "belegt" Befunde im naechsten Umfeld.</summary>
    private const long MarkerWindowMs = 5000;

    /// <summary>
    /// When a load is configured, a high-CPU finding for a process of exactly this name is reported
    /// as expected instead of as an indication.
    /// </summary>
    private const string OwnProcess = "PCHub"; // eigene App: unter Last erwartet

    public static string NoFindings
    {
        // Fetches the localized text on every access.
        get { return Texts.T("rule.noFindings"); }
    }

    private static string Caveat
    {
        get { return Texts.T("rule.caveat"); }
    }

    public static (IReadOnlyList<Finding> Findings, string Conclusion) Evaluate(
        DiagnosisConfig config, IReadOnlyList<SensorMeta> sensors, IReadOnlyList<Sample> samples,
        IReadOnlyList<Marker> markers, RuleThresholds t, int logicalCores)
    {
        // Projects every sample through the selector into one series; rule series are rebuilt on
        // each call.
        Series S(Func<Sample, double?> sel) => Series.Of(samples, sel);

        var roles = SensorRoles.Resolve(sensors);
        var f = new List<Finding>();
        // Passed as the expected flag only to cpuHigh, cpuSingleCore, targetCore and the
        // own-process case of processHog.
        bool load = config.Load != LoadKind.None;
        double maxClock = 0;

        double? CpuClockMean(Sample s)
        {
            // Averages only the clock channels present in this sample and returns null when none
            // are, so a sample with missing clocks stays a gap instead of counting as zero.
            var clocks = roles.CpuClocks.Select(i => ValueAt(s, i)).Where(v => v.HasValue).Select(v => v!.Value).ToList();
            return clocks.Count != 0 ? clocks.Average() : null;
        }

        // --- CPU (Indiz, nicht Last-Beweis; bei niedriger Last = Hintergrund-Verdacht) ---
        Report("cpuHigh", Severity.Indication, Texts.T("rule.cpuHigh.title"),
            Texts.T("rule.cpuHigh.text") + Caveat,
            S(s => ValueAt(s, roles.CpuTotal)).Spans(v => v >= 85, 15), load);
        // Yields the busiest core only while total CPU is below 60, otherwise 0, so the >= 95 test
        // catches one saturated core on an otherwise idle CPU; a missing channel gives null.
        Report("cpuSingleCore", Severity.Indication, Texts.T("rule.cpuSingleCore.title"),
            Texts.T("rule.cpuSingleCore.text") + Caveat,
            S(s => { var a = ValueAt(s, roles.CpuCoreMax); var b = ValueAt(s, roles.CpuTotal); return a is null || b is null ? null : b < 60 ? a : 0; })
                .Spans(v => v >= 95, 15), load);

        // --- Thermal/Power: die Verknuepfung Temp in Warn-Band bei Takt-Einbruch ist der Befund ---
        Report("cpuHot", Severity.Indication, Texts.T("rule.cpuHot.title"),
            Texts.T("rule.cpuHot.text", t.CpuTempWarnC) + Caveat,
            S(s => ValueAt(s, roles.CpuTemp)).Spans(v => v >= t.CpuTempWarnC, 15), false);
        // The reference clock is the highest per-sample mean clock over the whole recording;
        // without any clock data the throttle rule is skipped.
        if (S(CpuClockMean).Max() is double maxClockV)
        {
            maxClock = maxClockV;
            Report("cpuThrottle", Severity.Indication, Texts.T("rule.cpuThrottle.title"),
                Texts.T("rule.cpuThrottle.text", t.CpuTempWarnC) + Caveat,
                S(s => { var tp = ValueAt(s, roles.CpuTemp); var clk = CpuClockMean(s);
                        // Example: with maxClock 4000 a sample counts when its mean clock is below
                        // 3400 while the temperature is at or above the warning value; the series
                        // then carries the temperature, otherwise 0.
                        return tp is null || clk is null ? null : tp >= t.CpuTempWarnC && clk < 0.85 * maxClock ? tp : 0; })
                    .Spans(v => v > 0, 10), false);
        }

        // --- GPU ---
        foreach (var gpu in roles.Gpus)
        {
            Report("gpuBound", Severity.Info, Texts.T("rule.gpuBound.title", gpu.HardwareName),
                Texts.T("rule.gpuBound.text"),
                S(s => ValueAt(s, gpu.Load)).Spans(v => v >= 95, 15), false);
            Report("gpuHot", Severity.Indication, Texts.T("rule.gpuHot.title", gpu.HardwareName),
                Texts.T("rule.gpuHot.text", t.GpuTempWarnC) + Caveat,
                S(s =>
                {
                    // Core and hotspot temperature are checked separately: either the core at the
                    // warning value or the hotspot at 100 or more makes the sample warm, and the
                    // larger of the two, with a missing one as 0, becomes the value.
                    var a = ValueAt(s, gpu.Temp); var b = ValueAt(s, gpu.Hotspot);
                    if (a is null && b is null) return null;
                    bool warm = a is double ga && ga >= t.GpuTempWarnC || b is double hb && hb >= 100;
                    return warm ? Math.Max(a ?? 0, b ?? 0) : 0;
                }).Spans(v => v > 0, 15), false);
            // Without a total-VRAM channel no percentage can be formed; example: 7.8 used of 8
            // total gives 97.5, which reaches the 95 threshold.
            if (gpu.VramTotal is not null)
                Report("vramFull", Severity.Indication, Texts.T("rule.vramFull.title", gpu.HardwareName),
                    Texts.T("rule.vramFull.text") + Caveat,
                    S(s => ValueAt(s, gpu.VramUsed) is double u && ValueAt(s, gpu.VramTotal) is double vmax && vmax > 0 ? u / vmax * 100 : null)
                        .Spans(v => v >= 95, 10), false);
        }

        // --- RAM & Pagefile ---
        Report("ramHigh", Severity.Indication, Texts.T("rule.ramHigh.title"),
            Texts.T("rule.ramHigh.text") + Caveat,
            S(s => ValueAt(s, roles.RamLoad)).Spans(v => v >= 90, 15), false);
        Report("pagefile", Severity.Indication, Texts.T("rule.pagefile.title"),
            Texts.T("rule.pagefile.text") + Caveat,
            S(s => { var pagefile = ValueAt(s, roles.Pagefile); var ram = ValueAt(s, roles.RamLoad);
                    // Pagefile use only counts while RAM load is at least 85; otherwise the sample
                    // is 0 and cannot reach 50.
                    return pagefile is null || ram is null ? null : ram >= 85 ? pagefile : 0; })
                .Spans(v => v >= 50, 15), false);

        // --- Disks ---
        foreach (var dk in roles.Disks)
        {
            Report("diskBusy", Severity.Indication, Texts.T("rule.diskBusy.title", dk.HardwareName),
                Texts.T("rule.diskBusy.text") + Caveat,
                S(s => ValueAt(s, dk.Activity)).Spans(v => v >= 90, 15), false);
            Report("diskHot", Severity.Indication, Texts.T("rule.diskHot.title", dk.HardwareName),
                Texts.T("rule.diskHot.text") + Caveat,
                S(s => ValueAt(s, dk.Temp)).Spans(v => v >= 70, 15), false);
        }

        // --- Netz: Baseline = Median des Ping-Kanals im ganzen Projekt ---
        var ping = S(s => s.Net?.PingMs);
        // The spike threshold is three times the median, but at least 50: a median of 12 gives 50,
        // a median of 30 gives 90. No ping data skips the rule.
        if (ping.Median() is double pingMed)
        {
            double limit = Math.Max(50, 3 * pingMed);
            Report("pingSpike", Severity.Indication, Texts.T("rule.pingSpike.title"),
                Texts.T("rule.pingSpike.text", limit, pingMed) + Caveat,
                ping.Spans(v => v >= limit, 10), false);
        }
        // Packet loss uses a fixed 20 threshold instead of a baseline.
        Report("packetLoss", Severity.Indication, Texts.T("rule.packetLoss.title"),
            Texts.T("rule.packetLoss.text") + Caveat,
            S(s => s.Net?.LossPercent).Spans(v => v >= 20, 10), false);

        // --- Prozess-Fokus: Prozess mit hoher CPU-Last, nicht das Ziel ---
        foreach (var name in samples.SelectMany(s => s.Top)
                     .Where(p => p.CpuPercent >= 50 && p.Pid != config.Target?.Pid)
                     .Select(p => p.Name).Distinct())
            Report("processHog", Severity.Indication, Texts.T("rule.processHog.title", name),
                Texts.T("rule.processHog.text", name) + Caveat,
                S(s => s.Top.Where(p => p.Name == name && p.Pid != config.Target?.Pid)
                         .Select(p => (double?)p.CpuPercent).DefaultIfEmpty(0).Max())
                    .Spans(v => v >= 50, 15), load && name == OwnProcess);

        // --- Ziel-Last: Ziel ausgelastet / weg ---
        if (config.Target is { } tgt)
        {
            // Target CPU is compared with 90 percent of one core's share of the total; with 8
            // logical cores the threshold is 11.25, and a core count of 0 or less is treated as 1,
            // giving 90.
            double fullCore = 100.0 / Math.Max(1, logicalCores) * 0.9;
            Report("targetCore", Severity.Info, Texts.T("rule.targetCore.title", tgt.Name),
                Texts.T("rule.targetCore.text", tgt.Name),
                S(s => s.Target?.CpuPercent).Spans(v => v >= fullCore, 15), load);
            // A gone finding needs the target to have appeared first; only the first sample
            // without it afterwards is reported, then the loop stops.
            bool alive = false;
            foreach (var s in samples)
            {
                if (s.Target is not null) { alive = true; continue; }
                if (!alive) continue;
                f.Add(new Finding("targetGone", Severity.Indication,
                    Texts.T("rule.targetGone.title", tgt.Name),
                    Texts.T("rule.targetGone.text", Clock(s.T)), new[]
                    { new FindingSpan(s.T, s.T, null, null, NearMarker(s.T, s.T, markers)) }, false));
                break;
            }
        }

        // --- Marker: belegt Befunde / faengt Rest ---
        var spanned = f.Where(x => x.Severity == Severity.Indication)
            .SelectMany(x => x.Spans).ToList();
        // Only indication spans collected before this loop count as cover, so a markerNoCause
        // finding never covers another marker.
        foreach (var m in markers)
        {
            bool covered = spanned.Any(sp => m.T >= sp.StartT - MarkerWindowMs && m.T <= sp.EndT + MarkerWindowMs);
            if (!covered)
                f.Add(new Finding("markerNoCause", Severity.Indication,
                    Texts.T("rule.marker.title", m.Index, Clock(m.T)),
                    Texts.T("rule.marker.text"), new[]
                    { new FindingSpan(m.T, m.T, null, null, true) }, false));
        }

        // The conclusion also counts the markerNoCause findings added above.
        return (f, Conclusion(f));

        // --- lokale Mechanik ---
        void Report(string id, Severity sev, string title, string text,
            IReadOnlyList<(long Start, long End, double Peak, double Avg)> spans, bool expected = false)
        {
            // Rules without any matching span produce no finding at all.
            if (spans.Count == 0) return;
            var fs = spans.Select(s => new FindingSpan(
                s.Start, s.End, s.Peak, s.Avg, NearMarker(s.Start, s.End, markers))).ToList();
            // An expected finding is downgraded to Info, its text wrapped in the expected template
            // and flagged, which keeps it out of the conclusion.
            if (expected) { sev = Severity.Info; text = Texts.T("rule.expected", text); }
            f.Add(new Finding(id, sev, title, text, fs, expected));
        }
    }

    /// <summary>Kurzfazit. Nur Befunde ohne Last-Erklaerung.</summary>
    public static string Conclusion(IReadOnlyList<Finding> findings)
    {
        // Only indications not explained by the configured load count; Info findings never do.
        var actionable = findings.Where(x => x.Severity == Severity.Indication && !x.ExpectedByLoad).ToList();
        if (actionable.Count == 0) return NoFindings;
        int near = actionable.Count(x => x.Spans.Any(s => s.NearMarker));
        string c = actionable.Count == 1 ? Texts.T("rule.conclusion.one")
            : Texts.T("rule.conclusion.many", actionable.Count);
        // The near part counts findings with at least one span next to a marker, not spans.
        if (near > 0) c += Texts.T("rule.conclusion.near", near);
        return c + ".";
    }

    /// <summary>
    /// Formats milliseconds as minutes and zero-padded seconds without wrapping hours: 125000 gives
    /// 2:05, 3725000 gives 62:05.
    /// </summary>
    public static string Clock(long ms) =>
        string.Create(CultureInfo.InvariantCulture, $"{ms / 60000}:{ms / 1000 % 60:00}");

    private static bool NearMarker(long start, long end, IReadOnlyList<Marker> markers)
    {
        // Inclusive window of 5000 ms on both sides: a span from 10000 to 12000 is near a marker
        // at 17000 but not one at 17001.
        return markers.Any(m => m.T >= start - MarkerWindowMs && m.T <= end + MarkerWindowMs);
    }

    // Wert am Kanal-Index
    internal static double? ValueAt(Sample s, int? i) => i is { } k && k < s.V.Length ? s.V[k] : null;
}

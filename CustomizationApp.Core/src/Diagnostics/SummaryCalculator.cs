/*
 * Turns a recorded run's samples into a flat list of MetricSummary rows. The rows cover CPU, one
 * block per GPU and per disk, memory and network, plus stress figures when a stress result is
 * passed. Sensor positions come from SensorRoles.Resolve and are read from each sample's V array.
 * Each row carries a dotted key, a group and label from Names, mean and max, optional seconds
 * above a threshold, and a Better direction. Relabel rebuilds the group and label for an existing
 * row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CustomizationApp.Core.Localization; // Texts

namespace CustomizationApp.Core.Diagnostics;

public static class SummaryCalculator
{
    public static IReadOnlyList<MetricSummary> Calculate(
        IReadOnlyList<SensorMeta> sensors, IReadOnlyList<Sample> samples, RuleThresholds t, StressResult? stress)
    {
        var roles = SensorRoles.Resolve(sensors);
        var list = new List<MetricSummary>();

        // Seconds are computed only when a condition is given and at least one value is valid.
        // Otherwise they are null, so both "no threshold" and "no data" yield null rather than 0.
        void Add(string key, string unit, Func<Sample, double?> sel, Better dir, Func<double, bool>? sustained = null, string? name = null)
        {
            var series = Series.Of(samples, sel);
            var (grp, lbl) = Names(key, name);
            list.Add(new MetricSummary(key, grp, lbl, unit, series.Mean(), series.Max(),
                sustained is not null && series.Valid > 0 ? series.SecondsWhere(sustained) : null, dir));
        }

        // Returns null when the role was not resolved or when the index lies beyond the sample's V
        // array.
        static double? ValueAt(Sample s, int? i) => i is { } x && x < s.V.Length ? s.V[x] : null;

        // CPU
        Add("cpu.load", "%", s => ValueAt(s, roles.CpuTotal), Better.Neutral, v => v >= 85);
        Add("cpu.temp", "°C", s => ValueAt(s, roles.CpuTemp), Better.Lower, v => v >= t.CpuTempWarnC);
        Add("cpu.clock", "MHz", s =>
        {
            // Each sample averages whichever clock sensors hold a value. A sample with none yields
            // null, and the series then skips it.
            var vals = roles.CpuClocks.Select(i => ValueAt(s, i)).Where(v => v is not null).Select(v => v!.Value).ToList();
            return vals.Count == 0 ? null : vals.Average();
        }, Better.Higher);
        Add("cpu.power", "W", s => ValueAt(s, roles.CpuPower), Better.Lower);

        // GPU
        var gpuKeys = HardwareNames.Unique(roles.Gpus.Select(g => (g.HardwareId, g.HardwareName)).ToList());
        // Zip pairs each GPU with the name at the same position; if the lists differ in length, it
        // stops at the shorter one.
        foreach (var (g, key) in roles.Gpus.Zip(gpuKeys))
        {
            // The key uses HardwareId so rows of different GPUs stay distinct, while the display
            // name reaches only the group.
            var pre = $"gpu.{g.HardwareId}";
            Add($"{pre}.load", "%", s => ValueAt(s, g.Load), Better.Neutral, v => v >= 95, key);
            Add($"{pre}.temp", "°C", s => ValueAt(s, g.Temp), Better.Lower, v => v >= t.GpuTempWarnC, key);
            Add($"{pre}.hotspot", "°C", s => ValueAt(s, g.Hotspot), Better.Lower, null, key);
            Add($"{pre}.vram", "MB", s => ValueAt(s, g.VramUsed), Better.Lower, null, key);
            Add($"{pre}.power", "W", s => ValueAt(s, g.Power), Better.Lower, null, key);
        }

        // Speicher
        Add("ram.load", "%", s => ValueAt(s, roles.RamLoad), Better.Lower, v => v >= 90);
        Add("ram.used", "GB", s => ValueAt(s, roles.RamUsed), Better.Lower);
        Add("ram.pagefile", "%", s => ValueAt(s, roles.Pagefile), Better.Lower);

        // Datentraeger
        var diskKeys = HardwareNames.Unique(roles.Disks.Select(d => (d.HardwareId, d.HardwareName)).ToList());
        foreach (var (d, key) in roles.Disks.Zip(diskKeys))
        {
            var pre = $"disk.{d.HardwareId}";
            Add($"{pre}.activity", "%", s => ValueAt(s, d.Activity), Better.Lower, v => v >= 90, key);
            Add($"{pre}.read", "B/s", s => ValueAt(s, d.Read), Better.Neutral, null, key);
            Add($"{pre}.write", "B/s", s => ValueAt(s, d.Write), Better.Neutral, null, key);
            Add($"{pre}.temp", "°C", s => ValueAt(s, d.Temp), Better.Lower, null, key);
        }

        // Latenz und Netz
        var ping = Series.Of(samples, s => s.Net?.PingMs);
        var (g0, l0) = Names("net.ping", null);
        list.Add(new MetricSummary("net.ping", g0, l0, "ms", ping.Mean(), ping.Max(), null, Better.Lower));
        var (g1, l1) = Names("net.pingP95", null);
        list.Add(new MetricSummary("net.pingP95", g1, l1, "ms", ping.P95(), null, null, Better.Lower));
        var (g2, l2) = Names("net.jitter", null);
        list.Add(new MetricSummary("net.jitter", g2, l2, "ms", Jitter(samples), null, null, Better.Lower));
        Add("net.loss", "%", s => s.Net?.LossPercent, Better.Lower);
        Add("net.down", "B/s", s => s.Net?.DownBps, Better.Neutral);
        Add("net.up", "B/s", s => s.Net?.UpBps, Better.Neutral);

        if (stress is not null)
        {
            var (g3, l3) = Names("stress.score", null);
            // Every stress row passes null for max except stress.temp, which uses TempMax.
            list.Add(new MetricSummary("stress.score", g3, l3, "/s", stress.Score, null, null, Better.Higher));
            var (g4, l4) = Names("stress.temp", null);
            list.Add(new MetricSummary("stress.temp", g4, l4, "°C", stress.TempAvg, stress.TempMax, null, Better.Lower));
            var (g5, l5) = Names("stress.clock", null);
            list.Add(new MetricSummary("stress.clock", g5, l5, "MHz", stress.ClockAvg, null, null, Better.Higher));
            var (g6, l6) = Names("stress.power", null);
            list.Add(new MetricSummary("stress.power", g6, l6, "W", stress.PowerAvg, null, null, Better.Lower));
            var (g7, l7) = Names("stress.throttle", null);
            // Throttle time goes into the seconds slot, with mean and max left null.
            list.Add(new MetricSummary("stress.throttle", g7, l7, "s", null, null, stress.ThrottleS, Better.Lower));
        }
        return list;
    }

    /// Gruppe und Beschriftung je Schlüssel; hardwareName ergänzt die Gruppe bei gpu/disk.
    public static (string Group, string Label) Names(string key, string? hardwareName)
    {
        // The first key segment selects the group and the last selects the label. For example,
        // "gpu.3.hotspot" gives the group "GPU · name" and the label from "sum.label.hotspot".
        // Unknown groups fall back to the raw segment.
        var parts = key.Split('.');
        var g = parts[0];
        var s = parts[^1];
        var groupLabel = g switch
        {
            "cpu" => "CPU",
            "gpu" => $"GPU · {hardwareName}",
            "ram" => Texts.T("sum.group.ram"),
            "disk" => Texts.T("sum.group.disk", hardwareName),
            "net" => Texts.T("sum.group.net"),
            "stress" => Texts.T("sum.group.stress"),
            _ => g,
        };
        // Stress keys use their own text prefix, so "stress.temp" and "cpu.temp" can be labelled
        // differently.
        var label = Texts.T(g == "stress" ? "sum.stress." + s : "sum.label." + s);
        return (groupLabel, label);
    }

    /// Berechnet Gruppe und Beschriftung neu; die Hardware-Bezeichnung wird aus der
    /// Gruppe nach " · " übernommen.
    public static MetricSummary Relabel(MetricSummary m)
    {
        // The hardware name is taken from the text after the first " · ". GPU groups built by
        // Names always contain that separator. For disks, whether the name is recovered depends on
        // the localized text.
        var idx = m.Group.IndexOf(" · ", StringComparison.Ordinal);
        var name = idx >= 0 ? m.Group[(idx + 3)..] : null;
        var (g, l) = Names(m.Key, name);
        return m with { Group = g, Label = l };
    }

    /// Mittlere absolute Differenz aufeinanderfolgender Ping-Messungen; null unter 2.
    private static double? Jitter(IReadOnlyList<Sample> samples)
    {
        // Missing pings are dropped first, so differences are taken between consecutive valid
        // readings.
        var ping = samples.Select(s => s.Net?.PingMs).Where(v => v is not null).Select(v => v!.Value).ToList();
        if (ping.Count < 2) return null;
        // For example, pings of 20, 30 and 25 give differences of 10 and 5, so the jitter is 7.5.
        return Enumerable.Range(1, ping.Count - 1).Average(i => Math.Abs(ping[i] - ping[i - 1]));
    }
}

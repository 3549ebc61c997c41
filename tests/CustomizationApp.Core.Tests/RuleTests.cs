/*
 * Unit tests that pin the core library's small pure rules to exact values. They cover time-series
 * spans, gaps and percentiles, choosing sensors by role, stress-test rates and limits, run
 * comparison verdicts, and helpers such as id slugs, a ring buffer, GPU engine names, process
 * matching, stop status and autostart task commands. Each test builds its input in memory with
 * local helper functions, calls the static rule and compares whole tuples or lists. A changed
 * threshold or ordering therefore fails at once. Only the comparison test changes shared state, by
 * switching the text language for its own scope.
 */
using CustomizationApp.Core.Collections;
using CustomizationApp.Core.Diagnostics;
using CustomizationApp.Core.Localization;
using CustomizationApp.Core.Sensors;
using CustomizationApp.Core.SystemIntegration;

namespace CustomizationApp.Core.Tests;

public sealed class RuleTests
{
    /// <summary>
    /// Builds a sample at time t in milliseconds with one reading v in slot 0 and an optional units
    /// count. The other positions stay null or empty because the rules tested here read only these.
    /// </summary>
    private static Sample S(long t, double? v, long? units = null) => new(t, [v], null, [], null, units);

    [Fact]
    public void Series_SpansNeverCrossGaps_AndGapsAreCounted()
    {
        // 0..4 s match, then a 3 s hole, then 7..9 s match, then a miss.
        var samples = new[] { 0, 1, 2, 3, 4, 7, 8, 9, 10 }.Select(s => S(s * 1000L, s == 10 ? 1 : 50)).ToList();
        // Samples are 1 s apart except for the step from 4 s to 7 s, and every value is 50 except
        // the last one.
        var series = Series.Of(samples, s => s.V[0]);

        // Spans takes a predicate and a minimum run length in samples. The 0–4 s run has five
        // matching samples and the 7–9 s run has three, so a minimum of 3 keeps both and a minimum
        // of 4 keeps only the first. The runs split at the hole even though both sides match.
        Assert.Equal([(0L, 4000L, 50d, 50d), (7000L, 9000L, 50d, 50d)], series.Spans(v => v > 10, 3));
        Assert.Single(series.Spans(v => v > 10, 4));
        // The single hole counts as one gap totalling 3 s (7000 minus 4000 ms), and a lone sample
        // yields no gaps.
        Assert.Equal((1, 3.0), Series.Gaps(samples));
        Assert.Equal((0, 0.0), Series.Gaps(samples.Take(1).ToList()));

        // NaN and null readings count toward Total but not toward Valid, so six samples give four
        // valid values: 1, 3, 5 and 7.
        var withInvalid = Series.Of([S(0, 1), S(1000, double.NaN), S(2000, null), S(3000, 3), S(4000, 5), S(5000, 7)], s => s.V[0]);
        Assert.Equal((4, 6), (withInvalid.Valid, withInvalid.Total));
        // The median of 1, 3, 5 and 7 is 4, and the 95th percentile comes out as 6.7, between 5
        // and 7.
        Assert.Equal(4, withInvalid.Median());
        Assert.Equal(6.7, withInvalid.P95()!.Value, 6);
    }

    [Fact]
    public void SensorRoles_PickByMeaning()
    {
        // Metadata whose id and label are both the given name, with an empty unit and a CPU as the
        // default hardware.
        SensorMeta M(string name, SensorCategory c, SensorKind k, string hw = "/cpu", string? hwName = "CPU") =>
            new(name, name, "", c, k, hw, hwName);
        // The resolved roles are indexes into this list, so the order of entries matters to every
        // assertion below.
        var roles = SensorRoles.Resolve(
        [
            M("Core Max", SensorCategory.Cpu, SensorKind.Temperature),
            M("Core Distance to TjMax", SensorCategory.Cpu, SensorKind.Temperature),
            M("CPU Package", SensorCategory.Cpu, SensorKind.Temperature),
            M("CPU Bus", SensorCategory.Cpu, SensorKind.Clock),
            M("Core #1", SensorCategory.Cpu, SensorKind.Clock),
            M("Memory", SensorCategory.Memory, SensorKind.Load, "/vram", "Virtual Memory"),
            M("Memory", SensorCategory.Memory, SensorKind.Load, "/ram", "Total Memory"),
            M("GPU Core", SensorCategory.Gpu, SensorKind.Load, "/igpu", "Intel UHD Graphics"),
            M("D3D 3D", SensorCategory.Gpu, SensorKind.Load, "/gpu", "NVIDIA RTX"),
            M("GPU Hot Spot", SensorCategory.Gpu, SensorKind.Temperature, "/gpu", "NVIDIA RTX"),
            M("Total Activity", SensorCategory.Storage, SensorKind.Load, "/nvme", "SSD"),
        ]);

        // CPU temperature goes to the package reading (2), not to Core Max (0) or the TjMax
        // distance (1). Clocks keep Core #1 (4) but not the bus clock (3).
        Assert.Equal(2, roles.CpuTemp);
        Assert.Equal([4], roles.CpuClocks);
        // RAM load comes from the memory on hardware named Total Memory (6), not from the one
        // named Virtual Memory (5).
        Assert.Equal(6, roles.RamLoad);
        // The discrete /gpu is primary over the integrated one. Its D3D 3D load (8) and hot spot
        // (9) are mapped and its plain temperature stays null, and Total Activity (10) becomes the
        // only disk.
        Assert.Equal("/gpu", roles.PrimaryGpuId);
        var gpu = roles.Gpus.Single(g => g.HardwareId == "/gpu");
        Assert.Equal((8, (int?)null, 9), (gpu.Load, gpu.Temp, gpu.Hotspot));
        Assert.Equal(10, Assert.Single(roles.Disks).Activity);
        // A TjMax distance on its own is not used as the CPU temperature.
        Assert.Null(SensorRoles.Resolve([M("Core Distance to TjMax", SensorCategory.Cpu, SensorKind.Temperature)]).CpuTemp);

        // Sensors read back from a file may lack a hardware name.
        var unnamed = SensorRoles.Resolve([M("Memory", SensorCategory.Memory, SensorKind.Load, "/ram", null), M("GPU Core", SensorCategory.Gpu, SensorKind.Load, "/gpu", null)]);
        // Without hardware names, the memory load still becomes RAM load and the only GPU is
        // primary.
        Assert.Equal((0, "/gpu"), (unnamed.RamLoad, unnamed.PrimaryGpuId));
    }

    [Fact]
    public void StressMath_ScoreSkipsWarmupAndAbort_LimitsFollowLoad()
    {
        // Ten samples arrive 500 ms apart from 500 ms on. The first seven carry 100 units and the
        // last three carry 1000, so rates are 200 and 2000 per second.
        var samples = Enumerable.Range(0, 10).Select(i => S((i + 1) * 500L, 1, i < 7 ? 100 : 1000)).ToList();
        var rates = StressMath.Rates(samples);
        Assert.Equal(200, rates[0]);
        Assert.Equal(2000, rates[9]);
        // Indexes 0–4 are skipped as warm-up. An abort at 7 keeps indexes 5–6 (average 200), no
        // abort keeps 5–9, and an abort at 5 leaves nothing, so the score is null.
        Assert.Equal(200, StressMath.Score(rates, 7));
        Assert.Equal((200 * 2 + 2000 * 3) / 5.0, StressMath.Score(rates, null));
        Assert.Null(StressMath.Score(rates, 5));
        // A sample at time zero has no elapsed time, so its rate is null.
        Assert.Null(StressMath.Rates([S(0, 1, 5)])[0]);

        // Duration caps are 1800 s with no load, 600 s for full CPU with the flag set, and 120 s
        // for half CPU without it.
        Assert.Equal((1800, 600, 120), (StressMath.MaxDurationS(LoadKind.None, false),
            StressMath.MaxDurationS(LoadKind.CpuFull, true), StressMath.MaxDurationS(LoadKind.CpuHalf, false)));
        Assert.Equal((95d, 100d), (StressMath.SafetyLimitC(90), StressMath.SafetyLimitC(99)));
        // Full load uses all 8 threads, half of 7 gives 4, and no load gives 0.
        Assert.Equal((8, 4, 0), (StressMath.Threads(LoadKind.CpuFull, 8), StressMath.Threads(LoadKind.CpuHalf, 7),
            StressMath.Threads(LoadKind.None, 8)));
        Assert.NotEqual(StressMath.WorkUnit(0), StressMath.WorkUnit(2));
    }

    [Fact]
    public void StressResult_CountsThrottleOnlyWhenHotAndSlow()
    {
        var sensors = new[]
        {
            new SensorMeta("t", "CPU Package", "°C", SensorCategory.Cpu, SensorKind.Temperature, "/cpu", "CPU"),
            new SensorMeta("c", "Core #1", "MHz", SensorCategory.Cpu, SensorKind.Clock, "/cpu", "CPU"),
        };
        // Slot 0 holds the temperature and slot 1 the clock, in the same order as the sensors
        // above.
        Sample At(long t, double temp, double clock) => new(t, [temp, clock], null, [], null, 10);
        var samples = new[] { At(1000, 80, 4000), At(2000, 95, 3000), At(3000, 95, 3900), At(4000, 99, 2000) };

        // TempMax is 95, not 99, so the sample at 4000 ms lies past abort index 3 and is ignored.
        // Of the rest, only the one at 2000 ms is both above 90 °C and slow (3000 MHz), which
        // gives 1 s of throttling.
        var r = StressMath.Result(LoadKind.CpuFull, 8, sensors, samples, 90, 3, "hot");

        Assert.Equal(1, r.ThrottleS);
        Assert.Equal(95, r.TempMax);
        Assert.Equal("hot", r.AbortReason);
    }

    [Fact]
    public void Comparison_VerdictsFollowDirectionAndThreshold()
    {
        MetricSummary M(string key, double? avg, Better dir) => new(key, "CPU", key, "", avg, null, null, dir);
        // A fixture record whose metric summaries are replaced by the given ones.
        DiagnosisRecord R(string id, DateTimeOffset at, params MetricSummary[] m) =>
            Fixture.Record(id, at, _ => 10, n: 2) with { Summary = m };
        var at = DateTimeOffset.UnixEpoch;
        var a = R("a", at, M("cpu.temp", 80, Better.Lower), M("cpu.clock", 4000, Better.Higher),
            M("cpu.load", 10, Better.Neutral), M("ram.load", 100, Better.Lower), M("net.ping", 0, Better.Lower), M("net.up", 5, Better.Lower));
        var b = R("b", at.AddDays(1), M("cpu.temp", 70, Better.Lower), M("cpu.clock", 3800, Better.Higher),
            M("cpu.load", 50, Better.Neutral), M("ram.load", 102.9, Better.Lower), M("net.ping", 0, Better.Lower), M("net.down", 5, Better.Lower));

        // Switches the texts to English for this test's scope so that labels are stable.
        using var _ = Texts.Use("en");
        // Compare takes the newer run first, so Diff is b minus a. Rows whose label contains a
        // parenthesis are filtered out.
        var rows = Comparison.Compare(b, a).Rows.Where(r => !r.Label.Contains('(')).Select(r => (r.Verdict, r.Diff)).ToList();

        // Lower temperature is better and lower clock is worse, while a neutral metric stays
        // neutral. A 2.9 rise on 100 and equal pings count as Same. Metrics present in only one
        // run (net.up, net.down) are Unknown with no diff.
        Assert.Equal([(Verdict.Better, -10), (Verdict.Worse, -200), (Verdict.Neutral, 40), (Verdict.Same, 2.9000000000000057),
            (Verdict.Same, 0), (Verdict.Unknown, null), (Verdict.Unknown, null)], rows);
    }

    [Fact]
    public void SmallRules()
    {
        // Slug lowercases and turns runs of other characters into single hyphens without leading
        // or trailing ones, so pure symbols give an empty slug.
        Assert.Equal("fan-2-cpu", SensorIds.Slug("Fan #2 (CPU)"));
        Assert.Equal("", SensorIds.Slug("#!"));
        // Ids join the category, index, kind and slug with slashes.
        Assert.Equal("gpu/1/load/d3d-3d", SensorIds.Make(SensorCategory.Gpu, 1, SensorKind.Load, "D3D 3D"));

        // Repeated names get (2), (3) and so on in input order, while the first occurrence stays
        // unchanged.
        Assert.Equal(["GPU", "SSD", "GPU (2)", "GPU (3)"], HardwareNames.Unique([("a", "GPU"), ("b", "SSD"), ("c", "GPU"), ("d", "GPU")]));

        // A capacity-3 ring keeps the newest three of five additions, is usable again after Clear,
        // and rejects a capacity of zero.
        var ring = new RingBuffer<int>(3);
        foreach (var i in Enumerable.Range(1, 5)) ring.Add(i);
        Assert.Equal([3, 4, 5], ring.ToList());
        ring.Clear();
        ring.Add(9);
        Assert.Equal([9], ring.ToList());
        Assert.Throws<ArgumentOutOfRangeException>(() => new RingBuffer<int>(0));

        // The process id and engine type are read from the engine instance name, and a name
        // without an engine type part fails.
        Assert.True(GpuEngineName.TryParse("pid_1234_luid_0x0_0x0000C217_phys_0_eng_0_engtype_3D", out var pid, out var type));
        Assert.Equal((1234, "3D"), (pid, type));
        Assert.False(GpuEngineName.TryParse("pid_1234_luid_0x0_phys_0", out _, out _));

        // Control maps to a load in percent and TimeSpan to a duration in seconds, while Energy
        // and Network hardware have no mapping.
        Assert.Equal((SensorKind.Load, "%"), LhmMapping.Kind(LhmSensor.Control));
        Assert.Equal((SensorKind.Duration, "s"), LhmMapping.Kind(LhmSensor.TimeSpan));
        Assert.Null(LhmMapping.Kind(LhmSensor.Energy));
        Assert.Equal(SensorCategory.Gpu, LhmMapping.Category(LhmHardware.GpuIntel));
        Assert.Null(LhmMapping.Category(LhmHardware.Network));

        // A match needs the same process id and a third value within 1000 of the recorded 10,000.
        var target = new TargetProcess(7, "game", 10_000);
        Assert.True(TargetMatcher.IsSame(target, 7, 11_000));
        Assert.False(TargetMatcher.IsSame(target, 7, 11_001));
        Assert.False(TargetMatcher.IsSame(target, 8, 10_000));

        // With a limit set, the stress flag wins over the second flag, and with neither flag the
        // run stopped early. With no limit the run is Completed.
        Assert.Equal(DiagnosisStatus.StressAborted, DiagnosisStatusRules.OnStop(60, true, true));
        Assert.Equal(DiagnosisStatus.Interrupted, DiagnosisStatusRules.OnStop(60, false, true));
        Assert.Equal(DiagnosisStatus.StoppedEarly, DiagnosisStatusRules.OnStop(60, false, false));
        Assert.Equal(DiagnosisStatus.Completed, DiagnosisStatusRules.OnStop(null, false, false));

        // The task XML declares UTF-16 and escapes the ampersand in the command path.
        var xml = AutostartCommand.TaskXml(@"C:\A&B\PCHub.exe");
        Assert.StartsWith("<?xml version=\"1.0\" encoding=\"UTF-16\"?>", xml);
        Assert.Contains(@"<Command>C:\A&amp;B\PCHub.exe</Command>", xml);
        // Arguments for the Windows Task Scheduler command line that create or delete the task by
        // name, forcing the change.
        Assert.Equal(["/Create", "/TN", "CustomizationApp", "/XML", "t.xml", "/F"], AutostartCommand.CreateArgs("t.xml"));
        Assert.Equal(["/Delete", "/TN", "CustomizationApp", "/F"], AutostartCommand.DeleteArgs());
    }
}

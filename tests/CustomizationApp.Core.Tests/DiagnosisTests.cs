/*
 * Exercises the diagnosis pipeline end to end. Runs are built with Fixture.Record or a
 * DiagnosisRecorder and evaluated by RuleEngine, then saved and read back by DiagnosisStore,
 * compared and exported. Samples are one second apart from the fixed Start, so times in the
 * assertions are the sample index times 1000 ms. Tests that check wording pin English with a
 * Texts.Use scope that ends with the test.
 */
using System.Text.Json;
using CustomizationApp.Core.Diagnostics;
using CustomizationApp.Core.Localization;
using CustomizationApp.Core.Sensors;

namespace CustomizationApp.Core.Tests;

public sealed class DiagnosisTests
{
    /// <summary>
    /// Fixed start passed to recorders, records and NewId, so every run sees the same times.
    /// </summary>
    private static readonly DateTimeOffset Start = new(2026, 3, 1, 12, 0, 0, TimeSpan.Zero);

    [Fact]
    public void RecordedRun_GivesFindingConclusionSummaryAndDetails()
    {
        using var _ = Texts.Use("en");
        // CPU reads 10 for samples 0 to 2 and 95 for samples 3 to 19; a marker at 10 000 ms is
        // added right after sample 10.
        var r = Fixture.Record("a", Start, i => i >= 3 ? 95 : 10, each: (rec, i) => { if (i == 10) rec.Mark(10_000); });

        var f = Assert.Single(r.Findings);
        Assert.Equal("cpuHigh", f.RuleId);
        Assert.Equal(Severity.Indication, f.Severity);
        // The span runs from the first high sample at 3 s to the last one at 19 s.
        Assert.Equal((3000L, 19000L), (f.Spans[0].StartT, f.Spans[0].EndT));
        // The marker at 10 000 ms lies inside 3000..19000.
        Assert.True(f.Spans[0].NearMarker);
        Assert.Equal("1 indication found, 1 of them during your markers.", r.Conclusion);

        var load = r.Summary.Single(m => m.Key == "cpu.load");
        // Seventeen samples (3 to 19) sit at 95, so the load was sustained 17 s; the average is
        // (30 + 1615) / 20 = 82.25.
        Assert.Equal((95d, 17d), (load.Peak, load.SustainedS));
        Assert.Equal((3 * 10 + 95 * 17) / 20.0, load.Avg!.Value, 6);

        Assert.Equal(20, r.Details.Samples);
        // Twenty samples count as 20 s even though the last one is at 19 000 ms.
        Assert.Equal(20, r.Details.ActualS);
        Assert.Equal(new Availability("CPU usage", 20, 20), r.Details.Availability[0]);
        Assert.StartsWith("Completed; 20 samples; 0 gaps; CPU 20/20; memory 20/20", r.Details.Line);
    }

    [Fact]
    public void LoadTest_MarksCpuFindingAsExpected_AndUnexplainedMarkerBecomesFinding()
    {
        using var _ = Texts.Use("en");
        // Every sample is 99 under a full CPU load test; the marker at 5000 ms follows sample 5.
        var r = Fixture.Record("a", Start, _ => 99, config: Fixture.Config(LoadKind.CpuFull),
            each: (rec, i) => { if (i == 5) rec.Mark(5000); });

        var cpu = r.Findings.Single(f => f.RuleId == "cpuHigh");
        // High CPU during a CPU load test is only Info and is flagged as caused by the load.
        Assert.Equal(Severity.Info, cpu.Severity);
        Assert.True(cpu.ExpectedByLoad);
        // The marker is not covered by an Indication span, so it gets its own finding.
        var marker = r.Findings.Single(f => f.RuleId == "markerNoCause");
        Assert.False(marker.ExpectedByLoad);
        // The one indication counted is the marker finding, since the CPU finding is only Info.
        Assert.Equal("1 indication found, 1 of them during your markers.", r.Conclusion);
        // Given just the Info finding, the conclusion is the no-findings text.
        Assert.Equal(RuleEngine.NoFindings, RuleEngine.Conclusion([cpu]));
    }

    [Fact]
    public void TargetThatDisappears_GivesOneTargetGoneFinding()
    {
        using var _ = Texts.Use("en");
        var config = Fixture.Config(target: new TargetProcess(42, "game", 0));
        var rec = new DiagnosisRecorder(config, Start);
        for (var i = 0; i < 6; i++)
            rec.AddSample(i * 1000L, Fixture.Machine(10, 50), null, [],
                i < 3 ? new TargetSample(5, 100, 0, null) : null, null);
        var (sensors, samples) = rec.Snapshot();

        var (findings, _) = RuleEngine.Evaluate(config, sensors, samples, [], new RuleThresholds(90, 85), 8);

        var gone = Assert.Single(findings, f => f.RuleId == "targetGone");
        // The span starts at the first sample without the target, which the text shows as 0:03.
        Assert.Equal(3000, gone.Spans[0].StartT);
        Assert.Contains("0:03", gone.Text);
    }

    [Fact]
    public void Store_SavesListsGetsUpdatesAndDeletes()
    {
        var store = new DiagnosisStore(Fixture.TempDir(), TimeProvider.System);
        var older = Fixture.Record(store.NewId(Start), Start, _ => 10);
        store.Save(older);
        var newerId = store.NewId(Start);
        // The first id is already saved, so a second NewId for the same start gets a -2 suffix.
        Assert.Equal(older.Id + "-2", "" + newerId);
        store.Save(Fixture.Record(newerId, Start.AddHours(1), _ => 95));

        // Newest first: the second record started an hour later.
        Assert.Equal([newerId, older.Id], store.List().Select(i => i.Id));
        // Its CPU is 95 throughout, above the 90 given to RuleThresholds.
        Assert.True(store.List()[0].HasIndications);

        store.Update(older.Id, "Renamed", "new note");
        var got = store.Get(older.Id)!;
        Assert.Equal(("Renamed", "new note"), (got.Config.Name, got.Config.Note));
        // Update changes only the name and note; the samples survive.
        Assert.Equal(older.Samples.Count, got.Samples.Count);
        Assert.Equal("Renamed", store.List().Single(i => i.Id == older.Id).Name);

        Assert.True(store.Delete(newerId));
        Assert.False(store.Delete(newerId));
        Assert.Null(store.Get(newerId));
        // A lost index is rebuilt from the record files.
        File.Delete(Path.Combine(store.Dir, "index.json"));
        Assert.Equal([older.Id], store.List().Select(i => i.Id));
    }

    [Fact]
    public void InterruptedRun_IsReadBackFromPartialLines()
    {
        var store = new DiagnosisStore(Fixture.TempDir(), TimeProvider.System);
        var config = Fixture.Config(LoadKind.CpuHalf, 30);
        // Every line the recorder writes goes to the run's partial file, which is what
        // ReadPartials reads back.
        var rec = new DiagnosisRecorder(config, Start, l => store.AppendPartial("run", l));
        var cpu = Fixture.Reading("CPU Total", SensorCategory.Cpu, SensorKind.Load, 20);
        var temp = Fixture.Reading("CPU Package", SensorCategory.Cpu, SensorKind.Temperature, 55);
        // The temperature sensor first shows up in the second sample; 7 and 9 are the stress
        // units.
        rec.AddSample(0, [cpu], null, [], null, 7);
        rec.Mark(500);
        rec.AddSample(1000, [cpu, temp], null, [], null, 9);
        // A crash cuts the last line in half; it is skipped.
        File.AppendAllText(Path.Combine(store.Dir, "run.partial.ndjson"), "{\"type\":\"sam");
        File.WriteAllText(Path.Combine(store.Dir, "junk.partial.ndjson"), "{\"type\":\"marker\",\"marker\":{\"index\":1,\"t\":1}}\n");

        var p = Assert.Single(store.ReadPartials());

        Assert.Equal(("run", config, Start), (p.Id, p.Config, p.StartedAt));
        Assert.Equal([cpu.Id, temp.Id], p.Sensors.Select(s => s.Id));
        // The first sample was written before the temperature existed, so its slot reads back as
        // null.
        Assert.Equal([20, null], p.Samples[0].V);
        Assert.Equal([20, 55], p.Samples[1].V);
        Assert.Equal(9, p.Samples[1].StressUnits);
        // The marker at 500 ms falls between the two samples and is numbered 1.
        Assert.Equal(new Marker(1, 500), Assert.Single(p.Markers));
        // The file without a header is set aside and not offered again.
        Assert.True(File.Exists(Path.Combine(store.Dir, "junk.partial.ndjson.bad")));
        store.DeletePartial("run");
        // The .bad file does not count as a partial.
        Assert.Empty(store.ReadPartials());
    }

    [Fact]
    public void Comparison_PutsOlderRunFirstAndWarnsAboutDifferentLoad()
    {
        using var _ = Texts.Use("en");
        // The later run with a full CPU load is passed first; the earlier run has no load.
        var slow = Fixture.Record("b", Start.AddDays(1), _ => 50, config: Fixture.Config(LoadKind.CpuFull));
        var fast = Fixture.Record("a", Start, _ => 50);

        var c = Comparison.Compare(slow, fast);

        // A is the earlier run, whatever the argument order.
        Assert.Equal(("a", "b"), (c.AId, c.BId));
        Assert.StartsWith("Different load: A no load, B CPU full.", c.Warnings[0]);
        Assert.Equal(Comparison.FixedWarning, c.Warnings[^1]);
        var temp = c.Rows.First(r => r.Label == "Temperature" && r.Group == "CPU");
        // Both runs hold the CPU at 60 °C, so the verdict is Same.
        Assert.Equal(Verdict.Same, temp.Verdict);
        Assert.Contains(c.Rows, r => r.Label == "Usage (sustained, share of time)");
    }

    [Fact]
    public void Report_WritesHtmlAndCsvSideBySide()
    {
        using var _ = Texts.Use("en");
        // Angle brackets in the name test HTML escaping; CPU is 10 for three samples and 95 after
        // that.
        var r = Fixture.Record("rep", Start, i => i >= 3 ? 95 : 10) with { Config = Fixture.Config() with { Name = "<Game>" } };
        var dir = Fixture.TempDir();

        var (htmlPath, csvPath) = ReportExporter.Write(r, dir);

        var html = File.ReadAllText(htmlPath);
        Assert.Contains("<h1>&lt;Game&gt;</h1>", html);
        Assert.Contains("<div class=\"card ind\"><b>Processor heavily loaded for a long time</b>", html);
        Assert.Contains(r.Conclusion, html);
        var lines = File.ReadAllLines(csvPath);
        // The header lists t_ms, then each sensor id in sensor order, then the network columns and
        // stress units; a leading BOM is stripped before comparing.
        Assert.Equal("t_ms," + string.Join(",", r.Sensors.Select(s => s.Id)) + ",net_down,net_up,ping_ms,loss_pct,stress_units", lines[0].TrimStart('\uFEFF'));
        // Header plus 20 samples.
        Assert.Equal(21, lines.Length);
        // Sample 1: CPU 10, temperature 60, clock 4000 and memory 40 from Fixture.Machine, then
        // the fixed network sample, and an empty field for the null stress units.
        Assert.Equal("1000,10,60,4000,40,1000,500,20,0,", lines[2]);
    }
}

/*
 * Covers the runtime pieces around sensors and settings. These are SensorHub ticking sources into
 * history and SnapshotExporter writing it out, settings normalization and JsonStore, and
 * temperature warnings into ActivityLog. The bridge envelope and send gate, language scopes,
 * pending display changes and display mode lists are covered too. Time-dependent parts run on a
 * FakeTimeProvider, so windows and deadlines are moved forward with Advance instead of by waiting.
 */
using System.Text.Json;
using CustomizationApp.Core.Activity;
using CustomizationApp.Core.Bridge;
using CustomizationApp.Core.Localization;
using CustomizationApp.Core.Sensors;
using CustomizationApp.Core.Settings;
using CustomizationApp.Core.Snapshots;
using CustomizationApp.Core.Storage;
using CustomizationApp.Core.SystemSettings;
using Microsoft.Extensions.Time.Testing;

namespace CustomizationApp.Core.Tests;

public sealed class JobTests
{
    /// <summary>
    /// A test source that returns whatever its delegate gives, so a source that throws can be
    /// simulated.
    /// </summary>
    private sealed class Source(string name, Func<IReadOnlyList<SensorReading>> read) : ISensorSource
    {
        public string Name => name;
        public IReadOnlyList<SensorReading> Read() => read();
        public void Dispose() { }
    }

    [Fact]
    public void Snapshot_HubTicksSourcesKeepsHistoryAndExports()
    {
        var time = new FakeTimeProvider(new DateTimeOffset(2026, 1, 2, 3, 4, 5, TimeSpan.Zero));
        var value = 10.0;
        var errors = new List<string>();
        var load = Fixture.Reading("CPU Total", SensorCategory.Cpu, SensorKind.Load, null, unit: "%");
        // Both readings from the ok source keep load's id, the second differing only in name; the
        // broken source throws on every read, and only its name reaches the error callback.
        using var hub = new SensorHub(
            [new Source("ok", () => [load with { Value = value }, load with { Name = "Twin, \"b\"", Value = value }]),
             new Source("broken", () => throw new InvalidOperationException("gone"))],
            time, (name, _) => errors.Add(name));

        hub.Tick();
        time.Advance(TimeSpan.FromMinutes(9));
        value = 20;
        hub.Tick();

        // The broken source is reported on each of the two ticks and does not stop the working
        // one.
        Assert.Equal(["broken", "broken"], errors);
        // The repeated id gets a -2 suffix in the latest readings.
        Assert.Equal([load.Id, load.Id + "-2"], hub.Latest.Select(r => r.Id));
        Assert.Equal([10d, 20d], hub.History(load.Id).Select(p => p.Value));
        time.Advance(TimeSpan.FromMinutes(2));
        // Eleven minutes after the first tick, its point of 10 has dropped out, while the 20 from
        // two minutes ago remains.
        Assert.Equal([20d], hub.History(load.Id).Select(p => p.Value));
        Assert.Empty(hub.History("unknown"));

        var dir = Fixture.TempDir();
        // File names come from the time passed in, here the fake clock eleven minutes after its
        // start.
        var (json, csv) = SnapshotExporter.Write(dir, hub.Latest, hub.History, time.GetUtcNow());
        Assert.EndsWith("snapshot-20260102-031505.json", json);
        using var doc = JsonDocument.Parse(File.ReadAllText(json));
        Assert.Equal(20, doc.RootElement.GetProperty("history").GetProperty(load.Id)[0].GetProperty("value").GetDouble());
        var lines = File.ReadAllLines(csv);
        Assert.Equal("sensorId,name,unit,unixMs,value", lines[0].TrimStart('\uFEFF'));
        // The name with a comma and quotes is wrapped in quotes with the inner quotes doubled; the
        // time is that of the second tick.
        Assert.Equal($"{load.Id}-2,\"Twin, \"\"b\"\"\",%,{time.GetUtcNow().AddMinutes(-2).ToUnixTimeMilliseconds()},20", lines[2]);
    }

    [Fact]
    public void Settings_AreNormalizedAndSurviveACorruptFile()
    {
        // Each field is out of range or oddly written: an interval that is too short, a blank ping
        // target, a 200 °C warning, an unknown startup mode, a path with spaces and quotes, and a
        // language with a region.
        var odd = new AppSettings(RefreshIntervalMs: 10, PingTarget: "  ", CpuTempWarnC: 200, StartupMode: "huge",
            UpdateSource: " \"D:\\updates\" ", Language: "DE-at").Normalize();
        Assert.Equal(new AppSettings(500, "1.1.1.1", true, false, 110, 85, "tray", "D:\\updates", true, "de"), odd);

        var path = Path.Combine(Fixture.TempDir(), "settings.json");
        JsonStore.Save(path, odd);
        Assert.Equal(odd, JsonStore.Load(path, () => new AppSettings()));

        File.WriteAllText(path, "{ not json");
        // Unparsable JSON yields the factory's value.
        Assert.Equal(new AppSettings(), JsonStore.Load(path, () => new AppSettings()));
        Assert.False(File.Exists(path));
        // The corrupt file is set aside under a settings.json.corrupt- name rather than left in
        // place.
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(path)!, "settings.json.corrupt-*"));
    }

    [Fact]
    public void TempWarnings_OneEntryPerCrossing_RearmedBelowHysteresis()
    {
        using var _ = Texts.Use("en");
        var log = new ActivityLog(TimeProvider.System);
        var monitor = new TempWarningMonitor(log, () => new AppSettings(CpuTempWarnC: 90, GpuTempWarnC: 80));
        // Core Max stays at 99 yet never appears in the log; the CPU warnings follow CPU Package,
        // and the second GPU reading stays at 40.
        IReadOnlyList<SensorReading> At(double cpu, double gpu) =>
        [
            Fixture.Reading("Core Max", SensorCategory.Cpu, SensorKind.Temperature, 99),
            Fixture.Reading("CPU Package", SensorCategory.Cpu, SensorKind.Temperature, cpu),
            Fixture.Reading("GPU Core", SensorCategory.Gpu, SensorKind.Temperature, gpu, "/gpu/0", "GPU"),
            Fixture.Reading("GPU Core", SensorCategory.Gpu, SensorKind.Temperature, 40, "/gpu/1", "GPU"),
        ];

        // Against 90: 91.4 warns (shown as 91) and 95 stays above. 86 is not low enough to rearm,
        // so 91 stays silent. 85 rearms and 90 warns again, and GPU 81 then crosses 80.
        foreach (var cpu in new[] { 91.4, 95, 86, 91, 85, 90 })
            monitor.Evaluate(At(cpu, 70));
        monitor.Evaluate(At(50, 81));

        // Recent lists the newest entry first.
        Assert.Equal(["GPU temperature 81 °C", "CPU temperature 90 °C", "CPU temperature 91 °C"],
            log.Recent.Select(e => e.Message));
        Assert.All(log.Recent, e => Assert.Equal(ActivityKind.Warning, e.Kind));
    }

    [Fact]
    public void TempWarnings_ReadingsWithoutValueTakeNoPart()
    {
        using var _ = Texts.Use("en");
        var log = new ActivityLog(TimeProvider.System);
        var monitor = new TempWarningMonitor(log, () => new AppSettings());
        monitor.Evaluate([
            Fixture.Reading("CPU Package", SensorCategory.Cpu, SensorKind.Temperature, null),
            Fixture.Reading("Core #1", SensorCategory.Cpu, SensorKind.Temperature, 95),
            Fixture.Reading("GPU Core", SensorCategory.Gpu, SensorKind.Temperature, null, "/gpu/0", "GPU"),
        ]);

        // With CPU Package empty, Core #1 at 95 is the reading that warns, and the GPU reading
        // without a value gives nothing.
        Assert.Equal(["CPU temperature 95 °C"], log.Recent.Select(e => e.Message));
    }

    [Fact]
    public void Bridge_ParsesEnvelopesAndGatesSending()
    {
        var env = BridgeProtocol.TryParse("""{"type":"killProcess","payload":{"pid":12}}""")!;
        Assert.Equal("killProcess", env.Type);
        Assert.Equal(12, env.Payload.GetProperty("pid").GetInt32());
        // A missing payload reads back as an undefined element, not as null.
        Assert.Equal(JsonValueKind.Undefined, BridgeProtocol.TryParse("""{"type":"ready"}""")!.Payload.ValueKind);
        // A non-string type, a non-object root and broken JSON all give null.
        Assert.Null(BridgeProtocol.TryParse("""{"type":3}"""));
        Assert.Null(BridgeProtocol.TryParse("[1]"));
        Assert.Null(BridgeProtocol.TryParse("{broken"));
        // Property names and the enum value are written in camelCase.
        Assert.Equal("""{"type":"error","payload":{"message":"x","kind":"warning"}}""",
            BridgeProtocol.Serialize(MessageTypes.Error, new { Message = "x", Kind = ActivityKind.Warning }));

        var gate = new BridgeGate();
        Assert.False(gate.SetVisible(true));   // not ready yet: nothing to resend
        Assert.False(gate.ShouldSend());
        gate.IsReady = true;
        Assert.True(gate.ShouldSend());
        Assert.False(gate.SetVisible(true));   // already visible
        // Hiding stops sending; showing again while ready returns true so the caller can resend.
        gate.SetVisible(false);
        Assert.False(gate.ShouldSend());
        Assert.True(gate.SetVisible(true));
    }

    [Fact]
    public void Language_TextsFollowScopesAndFallBack()
    {
        using (Texts.Use("en"))
        {
            // 71.6 is rounded to 72 in the formatted text.
            Assert.Equal("CPU temperature 72 °C", Texts.T("temp.warn", "CPU", 71.6));
            using (Texts.Use("DE-ch"))
            {
                // A region tag is reduced to its language.
                Assert.Equal("de", Texts.Language);
                Assert.Equal("Prozess x beendet", Texts.T("process.stopped", "x"));
            }
            // Leaving the inner scope restores English.
            Assert.Equal("Process x stopped", Texts.T("process.stopped", "x"));
            // An unknown language falls back to English.
            using (Texts.Use("xx")) Assert.Equal("en", Texts.Language);
            // A missing key returns the key itself.
            Assert.Equal("no.such.key", Texts.T("no.such.key"));
        }
        Assert.Equal("Afsluiten", Texts.Get("tray.exit", "zz"));
        Assert.Equal("Quitter", Texts.Get("tray.exit", "fr"));

        // Region tags are cut to the language; a language without texts, such as es, and null both
        // give an empty string.
        Assert.Equal("nl", Languages.Normalize("NL-be"));
        Assert.Equal("", Languages.Normalize("es"));
        Assert.Equal("", Languages.Normalize(null));
        // Resolve takes the first of its three arguments that normalizes to a supported language,
        // and English when none does.
        Assert.Equal("fr", Languages.Resolve("", "fr-FR", "de"));
        Assert.Equal("de", Languages.Resolve("it", null, "de"));
        Assert.Equal("nl", Languages.Resolve("nl", "fr", "de"));
        Assert.Equal("en", Languages.Resolve(null, "pl", "ja"));
    }

    [Fact]
    public void DisplayChange_IsRevertedToTheFirstOriginalUnlessKept()
    {
        var time = new FakeTimeProvider();
        var pending = new PendingDisplayChanges(time);
        var first = new DisplayMode(1920, 1080, 60);
        // OriginalFor gives back the mode passed in while nothing is pending for the display.
        pending.Arm("\\\\.\\DISPLAY1", pending.OriginalFor("\\\\.\\DISPLAY1", first), TimeSpan.FromSeconds(15));
        time.Advance(TimeSpan.FromSeconds(5));
        // A second change before confirming still rolls back to the mode before the first.
        pending.Arm("\\\\.\\DISPLAY1", pending.OriginalFor("\\\\.\\DISPLAY1", new DisplayMode(1280, 720, 60)), TimeSpan.FromSeconds(15));
        // Now 9.9 s in; the second Arm at 5 s moved the deadline to 20 s.
        time.Advance(TimeSpan.FromSeconds(4.9));

        Assert.True(pending.Any);
        // The 10.1 s left rounds up to 11.
        Assert.Equal(11, pending.SecondsLeft);
        Assert.Empty(pending.TakeDue());
        time.Advance(TimeSpan.FromSeconds(10.1));
        // At 20 s the display is due and goes back to the first mode, not to 1280x720.
        Assert.Equal([("\\\\.\\DISPLAY1", first)], pending.TakeDue());
        Assert.False(pending.Any);

        pending.Arm("a", first, TimeSpan.FromSeconds(15));
        // Keep returns the displays it confirms and clears them, so nothing is left to revert.
        Assert.Equal(["a"], pending.Keep());
        Assert.Empty(pending.TakeAll());

        // 640x480 and the 1 Hz entry are dropped, the repeated 1920x1080 at 60 is kept once, and
        // the rest are sorted by size and then by rate, largest first.
        var modes = DisplayModes.Normalize([new(1920, 1080, 60), new(640, 480, 60), new(1920, 1080, 144),
            new(2560, 1440, 60), new(1920, 1200, 1), new(1920, 1080, 60)]);
        Assert.Equal([new(2560, 1440, 60), new(1920, 1080, 144), new(1920, 1080, 60)], modes);
        // Rates for one resolution, highest first.
        Assert.Equal([144, 60], DisplayModes.RatesFor(modes, 1920, 1080));
    }
}

/*
 * Builds sensor readings, run configurations and complete diagnosis records for the tests. Record
 * feeds n one-second samples to a DiagnosisRecorder and takes a snapshot. It passes that snapshot
 * through RuleEngine, StressMath, SummaryCalculator and DetailsBuilder before assembling the
 * DiagnosisRecord.
 */
using CustomizationApp.Core.Diagnostics;
using CustomizationApp.Core.Sensors;

namespace CustomizationApp.Core.Tests;

/// <summary>Sensor readings and records built the way DiagnosisService builds them.</summary>
internal static class Fixture
{
    /// <summary>
    /// The id comes from the category, index 0, the kind and the name only, so readings that differ
    /// in hardware id or value share an id.
    /// </summary>
    public static SensorReading Reading(string name, SensorCategory c, SensorKind k, double? v,
        string hwId = "/cpu/0", string hwName = "Test CPU", string unit = "") =>
        new(SensorIds.Make(c, 0, k, name), hwId, hwName, c, k, name, v, unit);

    /// <summary>
    /// The order here sets the sensor order (CPU load, CPU temperature, clock, memory load), which
    /// the report test sees as the CSV column order.
    /// </summary>
    public static IReadOnlyList<SensorReading> Machine(double cpu, double temp, double clock = 4000, double ram = 40) =>
    [
        Reading("CPU Total", SensorCategory.Cpu, SensorKind.Load, cpu, unit: "%"),
        Reading("CPU Package", SensorCategory.Cpu, SensorKind.Temperature, temp, unit: "°C"),
        Reading("Core #1", SensorCategory.Cpu, SensorKind.Clock, clock, unit: "MHz"),
        Reading("Memory", SensorCategory.Memory, SensorKind.Load, ram, "/ram", "Total Memory", "%"),
    ];

    public static DiagnosisConfig Config(LoadKind load = LoadKind.None, int? durationS = 60, TargetProcess? target = null) =>
        new(DiagnosisKind.Problem, Complaint.WholePc, target, load, durationS, "Run", "note");

    public static readonly MeasureEnvironment Env = new(true, false, false, "Balanced", false, "1.0.0");
    public static readonly PcInfo Pc = new("Test CPU", 8, 16, ["Test GPU"], 32, 3200, ["SSD"], "Windows 11");

    /// <summary>Records <paramref name="n"/> one-second samples and evaluates them as the service does.</summary>
    public static DiagnosisRecord Record(string id, DateTimeOffset start, Func<int, double> cpu, int n = 20,
        DiagnosisConfig? config = null, Action<DiagnosisRecorder, int>? each = null, Action<string>? sink = null)
    {
        config ??= Config();
        var rec = new DiagnosisRecorder(config, start, sink);
        for (var i = 0; i < n; i++)
        {
            // Sample i is at i * 1000 ms with temperature 60 and one fixed network sample, with no
            // target and no stress units.
            rec.AddSample(i * 1000L, Machine(cpu(i), 60), new NetSample(1000, 500, 20, 0), [], null, null);
            // Runs after sample i, so a marker set here follows that sample.
            each?.Invoke(rec, i);
        }
        var (sensors, samples) = rec.Snapshot();
        var t = new RuleThresholds(90, 85);
        var (findings, conclusion) = RuleEngine.Evaluate(config, sensors, samples, rec.Markers, t, 8);
        // A stress result exists only when a load is configured; without one, null is passed on to
        // the record.
        var stress = config.Load == LoadKind.None ? null : StressMath.Result(config.Load, 0, sensors, samples, 90, null, null);
        var summary = SummaryCalculator.Calculate(sensors, samples, t, stress);
        var details = DetailsBuilder.Build(config, DiagnosisStatus.Completed, sensors, samples, Env, Pc, 1.5);
        // The end time is the start plus the last sample's time, which is 19 000 ms for the
        // default 20 samples.
        return new DiagnosisRecord(1, id, config, start, start.AddMilliseconds(samples[^1].T), DiagnosisStatus.Completed,
            sensors, samples, rec.Markers, findings, conclusion, summary, details, stress!);
    }

    public static string TempDir()
    {
        // A GUID per call gives each test its own directory.
        var d = Path.Combine(Path.GetTempPath(), "pchub-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        return d;
    }
}

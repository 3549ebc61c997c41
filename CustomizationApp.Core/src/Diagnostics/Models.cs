using CustomizationApp.Core.Sensors;

namespace CustomizationApp.Core.Diagnostics;

/// <summary>stress 실행 요약.</summary>
public sealed record StressResult(
    LoadKind Load,
    int Threads,
    double? Score,
    double? TempMax,
    double? TempAvg,
    double? ClockAvg,
    double? PowerAvg,
    double ThrottleS,
    string AbortReason);

/// <summary>진단기록 1건.</summary>
public sealed record DiagnosisRecord(
    int Version,
    string Id,
    DiagnosisConfig Config,
    DateTimeOffset StartedAt,
    DateTimeOffset EndedAt,
    DiagnosisStatus Status,
    IReadOnlyList<SensorMeta> Sensors,
    IReadOnlyList<Sample> Samples,
    IReadOnlyList<Marker> Markers,
    IReadOnlyList<Finding> Findings,
    string Conclusion,
    IReadOnlyList<MetricSummary> Summary,
    DiagnosisDetails Details,
    StressResult Stress);

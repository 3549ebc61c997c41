namespace CustomizationApp.Core.Diagnostics;

/// <summary>Ambiente efetivo da medição (quais backends estavam disponíveis).</summary>
public sealed record MeasureEnvironment(
    bool Admin,
    bool PawnIo,
    bool Etw,
    string? PowerPlan,
    bool? OnBattery,
    string AppVersion);

/// <summary>Especificações do PC capturadas no início da medição (um snapshot, não ao vivo).</summary>
public sealed record PcInfo(
    string Cpu,
    int Cores,
    int Threads,
    IReadOnlyList<string> Gpus,
    double? RamGb,
    double? RamMhz,
    IReadOnlyList<string> Disks,
    string Windows);

/// <summary>Detalhes finais para o relatório (linha única + bloco completo).</summary>
public sealed record DiagnosisDetails(
    int? PlannedS,
    double ActualS,
    DiagnosisStatus Status,
    int Samples,
    int Gaps,
    double LongestGapS,
    IReadOnlyList<Availability> Availability,
    MeasureEnvironment Environment,
    PcInfo Pc,
    double? OverheadCpuPercent,
    string Line);

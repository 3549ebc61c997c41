namespace CustomizationApp.Core.Diagnostics;

/// <summary>
/// Что выбрал пользователь в мастере. Полностью неизменяема после запуска.
/// </summary>
public sealed record DiagnosisConfig(
    DiagnosisKind Kind,
    Complaint? Complaint,
    TargetProcess? Target,
    LoadKind Load,
    int? DurationS,
    string Name,
    string Note);

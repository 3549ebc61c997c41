namespace CustomizationApp.Core.Diagnostics;

/// <summary>
/// 진단 종료 상태 판정.
/// stress 중단이 가장 먼저, 그다음 앱 종료가 명시적 종료보다 우선한다.
/// </summary>
public static class DiagnosisStatusRules
{
    /// <summary>
    /// A stress abort outranks app closing, which outranks a fixed-duration stop; with no duration,
    /// a user stop counts as completed.
    /// </summary>
    public static DiagnosisStatus OnStop(
        int? durationS, bool stressAborted, bool appClosing) =>
        stressAborted ? DiagnosisStatus.StressAborted
        : appClosing ? DiagnosisStatus.Interrupted
        : durationS is not null ? DiagnosisStatus.StoppedEarly
        : DiagnosisStatus.Completed;
}

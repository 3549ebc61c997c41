using CustomizationApp.Core.Processes;

namespace CustomizationApp.Sources;

/// <summary>Process rankings by CPU, RAM, GPU and network use.</summary>
public sealed record ProcessTops(
    IReadOnlyList<ProcessRow> ByCpu,
    IReadOnlyList<ProcessRow> ByRam,
    IReadOnlyList<ProcessRow> ByGpu,
    IReadOnlyList<ProcessRow> ByNet);

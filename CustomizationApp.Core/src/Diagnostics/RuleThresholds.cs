namespace CustomizationApp.Core.Diagnostics;

/// <summary>
/// Temperatuurdrempels (°C) voor CPU en GPU.
/// </summary>
public sealed record RuleThresholds(double CpuTempWarnC, double GpuTempWarnC);

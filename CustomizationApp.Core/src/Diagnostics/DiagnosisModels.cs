namespace CustomizationApp.Core.Diagnostics;

/// <summary>Diagnose: Problembeschreibung oder Vergleich.</summary>
public enum DiagnosisKind { Problem, Compare }
/// <summary>
/// These statuses separate a full run from the different ways it can end early.
/// </summary>
public enum DiagnosisStatus { Completed, StoppedEarly, Interrupted, StressAborted }
public enum LoadKind { None, CpuFull, CpuHalf }

/// <summary>Beschwerdebild.</summary>
public enum Complaint { WholePc, Stutter, Program }

/// <summary>Better = messbare Verbesserung; Worse = messbare Verschlechterung; Same = gemessen, kein messbarer Unterschied; Neutral = (noch) nicht vergleichbar; Unknown = nicht messbar.</summary>
public enum Verdict { Better, Worse, Same, Neutral, Unknown }
public enum Severity { Indication, Info }
/// <summary>
/// Shares the name Better with the Verdict member, so the two must be told apart by type.
/// </summary>
public enum Better { Lower, Higher, Neutral }        // welche Richtung fuer die Metrik gut ist

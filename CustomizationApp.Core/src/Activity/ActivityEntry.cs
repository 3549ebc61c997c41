namespace CustomizationApp.Core.Activity;

/// <summary>
/// Kind drives display and filtering only; the message carries the text.
/// </summary>
public enum ActivityKind { Info, Warning, GameStarted, GameStopped, ProfileApplied, ProfileRestored, System }

/// <summary>Reine Daten. Zeitpunkt als Unix-Zahl — darstellungsneutral.</summary>
public sealed record ActivityEntry(long UnixMs, ActivityKind Kind, string Message);

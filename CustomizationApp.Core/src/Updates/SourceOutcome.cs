namespace CustomizationApp.Core.Updates;

/// <summary>Ergebnis einer einzelnen Quelle — klar unterscheidbar statt still verschluckt.</summary>
public enum SourceOutcome { Missing, Unreachable, Invalid, BadSignature, Found }

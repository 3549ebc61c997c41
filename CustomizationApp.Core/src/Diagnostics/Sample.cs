using System;
using System.Collections.Generic;

namespace CustomizationApp.Core.Diagnostics
{
    /// <summary>
    /// Ein einzelnes Diagnose-Sample, wie es vom Gerät geliefert wird.
    /// <para>
    /// Das <c>V</c>-Array ist <b>per Position</b> mit der Channel-Liste
    /// verbunden; ein <c>null</c> an der Position bedeutet
    /// „Messwert nicht verfügbar“ (z. B. Temperaturquelle nicht vorhanden).
    /// </para>
    /// </summary>
    public sealed record Sample(
        long T,
        double?[] V,
        NetSample? Net,
        IReadOnlyList<TopProc> Top,
        TargetSample? Target,
        long? StressUnits);

    /// <summary>Lastmarker mit Index und Zeitpunkt.</summary>
    public sealed record Marker(int Index, long T);

    /// <summary>
    /// Ein zusammenhängender Zeitabschnitt, in dem ein Finding zutrifft,
    /// jeweils mit lokalem Max/Avg dieses Abschnitts.
    /// </summary>
    public sealed record FindingSpan(
        long StartT,
        long EndT,
        double? Max,
        double? Avg,
        bool NearMarker);

    /// <summary>
    /// Ein Befund/Hinweis.
    /// </summary>
    public sealed record Finding(
        string RuleId,
        Severity Severity,
        string Title,
        string Text,
        IReadOnlyList<FindingSpan> Spans,
        bool ExpectedByLoad);

    /// <summary>
    /// Statistik eines Metrikfeldes/-Werts über alle Samples.
    /// </summary>
    public sealed record MetricSummary(
        string Key,
        string Group,
        string Label,
        string? Unit,
        double? Avg,
        double? Peak,
        double? SustainedS,
        Better Direction);

    /// <summary>Verfügbarkeitsbalken eines Sensors.</summary>
    public sealed record Availability(string Label, int Valid, int Total);
}

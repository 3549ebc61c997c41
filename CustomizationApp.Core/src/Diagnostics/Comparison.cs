/*
 * Compares two stored diagnosis records metric by metric and returns table rows with a verdict for
 * each, plus warnings about differences that make the comparison less fair. Compare puts the
 * earlier run on side A and indexes each summary by metric key. For every key found in either run
 * it adds an average row, plus peak and sustained-share rows when either side has those values.
 * Row computes the difference, the percentage and the verdict. Warnings cover a different load,
 * very different durations, admin rights, power plan and sparse CPU-load data, with the load
 * warning placed first and the fixed text always last.
 */
namespace CustomizationApp.Core.Diagnostics;

using CustomizationApp.Core.Localization;

/// <summary>
/// Tabelové porovnání uložených měření (čisté, bez WPF). Záporný rozdíl u směru Lower je lepší.
/// </summary>
public sealed record ComparisonRow(
    string Group, string Label, string? Unit, double? A, double? B, double? Diff, double? DiffPercent, Verdict Verdict);

public sealed record ComparisonResult(string AId, string BId, IReadOnlyList<string> Warnings, IReadOnlyList<ComparisonRow> Rows);

public static class Comparison
{
    /// <summary>
    /// Percent changes whose absolute value is below this count as Same, e.g. 100 → 102.5 is 2.5 %
    /// and gives Same.
    /// </summary>
    private const double SamePercent = 3.0;

    public static string FixedWarning => Texts.T("cmp.fixed");

    /// <summary>Starší měření jde vždy jako A — koncový callsite nemusí nutně zoradit dřív.</summary>
    public static ComparisonResult Compare(DiagnosisRecord x, DiagnosisRecord y)
    {
        // When both runs have the same start time, x stays A.
        var (a, b) = x.StartedAt <= y.StartedAt ? (x, y) : (y, x);
        var rows = new List<ComparisonRow>();
        var warnings = new List<string>();
        // Grouping first keeps only the first summary entry per key, so duplicate keys do not make
        // ToDictionary throw.
        var am = a.Summary.GroupBy(m => m.Key).ToDictionary(g => g.Key, g => g.First());
        var bm = b.Summary.GroupBy(m => m.Key).ToDictionary(g => g.Key, g => g.First());
        // Divides sustained seconds by the sample count, e.g. 30 over 120 samples gives 25 %.
        // Returns null when there are no samples.
        double? Share(double? seconds, DiagnosisRecord r)
            => seconds is { } v && r.Details.Samples > 0 ? v / r.Details.Samples * 100.0 : null;

        // Takes the keys of A and then B, each key once, so rows follow A's order and B-only
        // metrics come after.
        foreach (var key in a.Summary.Select(m => m.Key).Concat(b.Summary.Select(m => m.Key)).Distinct())
        {
            am.TryGetValue(key, out var ma);
            bm.TryGetValue(key, out var mb);
            // At least one side is non-null because the key came from one of the two summaries.
            var def = SummaryCalculator.Relabel(ma ?? mb!);
            rows.Add(Row(def.Group, def.Label, def.Unit, ma?.Avg, mb?.Avg, def.Direction));
            if (ma?.Peak is not null || mb?.Peak is not null)
                rows.Add(Row(def.Group, Texts.T("cmp.peak", def.Label), def.Unit, ma?.Peak, mb?.Peak, def.Direction));
            if (ma?.SustainedS is not null || mb?.SustainedS is not null)
                rows.Add(Row(def.Group, Texts.T("cmp.sustained", def.Label), "%", Share(ma?.SustainedS, a), Share(mb?.SustainedS, b), Better.Lower));
            // Warns only when exactly one side has an average and names the side that has it.
            if ((ma?.Avg is null) != (mb?.Avg is null))
                warnings.Add(Texts.T("cmp.onlyIn", def.Label, def.Group, ma?.Avg is null ? "B" : "A"));
        }

        // Insert at 0 puts a load mismatch ahead of all other warnings.
        if (a.Config.Load != b.Config.Load)
            warnings.Insert(0, Texts.T("cmp.otherLoad", LoadText(a.Config.Load), LoadText(b.Config.Load)));
        var aActual = a.Details.ActualS;
        var bActual = b.Details.ActualS;
        // Warns when one duration is over twice the other, e.g. 60 and 150 s gives a ratio of 2.5.
        // The check is skipped when either duration is 0.
        if (aActual > 0 && bActual > 0 && Math.Max(aActual, bActual) / Math.Min(aActual, bActual) > 2)
            warnings.Add(Texts.T("cmp.duration", aActual, bActual));
        if (a.Details.Environment.Admin != b.Details.Environment.Admin)
            warnings.Add(Texts.T("cmp.admin"));
        if (a.Details.Environment.PowerPlan != b.Details.Environment.PowerPlan)
            warnings.Add(Texts.T("cmp.powerPlan", a.Details.Environment.PowerPlan ?? "—", b.Details.Environment.PowerPlan ?? "—"));
        foreach (var (side, r) in new[] { ("A", a), ("B", b) })
        {
            // The first availability entry is CPU load, because DetailsBuilder.Build lists it
            // first.
            var cpuLoad = r.Details.Availability.FirstOrDefault();
            // Warns when under 80 % of the values are valid, e.g. 70 of 100.
            if (cpuLoad is { Total: > 0 } && cpuLoad.Valid < 0.8 * cpuLoad.Total)
                warnings.Add(Texts.T("cmp.fewValid", side));
        }
        warnings.Add(FixedWarning);
        return new ComparisonResult(a.Id, b.Id, warnings, rows);
    }

    private static ComparisonRow Row(string group, string label, string? unit, double? a, double? b, Better dir)
    {
        if (a is null || b is null)
            return new ComparisonRow(group, label, unit, a, b, null, null, Verdict.Unknown);
        var diff = b.Value - a.Value;
        // The percentage is relative to |A|. When A is 0 there is no percentage, so only an exact
        // zero difference counts as Same.
        double? pct = a.Value == 0 ? null : diff / Math.Abs(a.Value) * 100.0;
        var same = pct is { } p ? Math.Abs(p) < SamePercent : diff == 0;
        // Example with Lower: A=50, B=45 gives a diff of −5 and −10 %, so Better. Neutral always
        // overrides the sign check.
        var verdict = dir == Better.Neutral ? Verdict.Neutral : same ? Verdict.Same : (dir == Better.Lower) == (diff < 0) ? Verdict.Better : Verdict.Worse;
        return new ComparisonRow(group, label, unit, a, b, diff, pct, verdict);
    }

    /// <summary>
    /// Any other load kind shows the "none" text.
    /// </summary>
    public static string LoadText(LoadKind l) => l switch
    {
        LoadKind.CpuFull => Texts.T("load.cpuFull"),
        LoadKind.CpuHalf => Texts.T("load.cpuHalf"),
        _ => Texts.T("load.none"),
    };
}

/*
 * Holds one metric as parallel arrays of timestamps and values, storing missing or non-finite
 * values as null, and derives statistics from them. Mean, Max and the percentiles ignore nulls and
 * return null when no value is valid. Spans finds runs where a condition holds and splits them
 * wherever consecutive timestamps are more than GapMs apart.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CustomizationApp.Core.Diagnostics;

/// Ein Messreihen-Stueck: nach Luecken (Standbildschirm, halb versteckt) duerfen
/// Haltebloecke nie verschmelzen.
public sealed class Series
{
    /// <summary>
    /// The threshold is in milliseconds, the same unit as the sample timestamps; Gaps divides by
    /// 1000 to report seconds.
    /// </summary>
    public const long GapMs = 2500;
    private readonly long[] _t;
    private readonly double?[] _v;

    private Series(long[] t, double?[] v) { _t = t; _v = v; }

    public static Series Of(IReadOnlyList<Sample> samples, Func<Sample, double?> select) =>
        new(samples.Select(s => s.T).ToArray(),
            samples.Select(s => { var v = select(s); return v is { } d && double.IsFinite(d) ? d : (double?)null; }).ToArray());

    public int Valid => _v.Count(v => v is not null);
    public int Total => _v.Length;

    private IEnumerable<double> Values => _v.Where(v => v is not null).Select(v => v!.Value);

    public double? Mean() => Valid == 0 ? null : Values.Average();
    public double? Max() => Valid == 0 ? null : Values.Max();
    public double? Median() => Percentile(0.5);
    public double? P95() => Percentile(0.95);

    private double? Percentile(double p)
    {
        var s = Values.OrderBy(x => x).ToArray();
        if (s.Length == 0) return null;
        // This uses linear interpolation between neighbouring sorted values. For example, with
        // 10,20,30,40 and p 0.5, idx is 1.5, lo is 1 and hi is 2, which gives 20 + 10 × 0.5 = 25.
        var idx = p * (s.Length - 1);
        var lo = (int)Math.Floor(idx);
        var hi = (int)Math.Ceiling(idx);
        return s[lo] + (s[hi] - s[lo]) * (idx - lo);
    }

    /// Gesamtsekunden, in denen die Bedingung zutrifft (ungueltige Messwerte zaehlen nicht).
    public double SecondsWhere(Func<double, bool> condition) => Values.Count(condition);

    /// Jedes zusammenhaengende Vorkommnis (min. minSeconds lang). Bloecke werden an
    /// Luecken getrennt, nie verschmolzen; offenes Ende wird am letzten Sample geschlossen.
    public IReadOnlyList<(long Start, long End, double Peak, double Avg)> Spans(Func<double, bool> condition, int minSeconds)
    {
        var result = new List<(long, long, double, double)>();
        var start = -1;
        void Close(int endExclusive)
        {
            if (start < 0) return;
            // minSeconds is compared with the number of samples in the run, not with the elapsed
            // time.
            if (endExclusive - start >= minSeconds)
            {
                // `v!` holds here because a run starts only on a non-null matching value, and any
                // null closes the run.
                var windowValues = _v[start..endExclusive].Select(v => v!.Value).ToArray();
                result.Add((_t[start], _t[endExclusive - 1], windowValues.Max(), windowValues.Average()));
            }
            start = -1;
        }
        for (var i = 0; i < _v.Length; i++)
        {
            // A gap closes the current run before sample i is tested, so i can start a new run.
            // For example, matching values at t 0, 1000 and 5000 with minSeconds 2 give one span
            // from 0 to 1000; the lone sample after the gap is dropped.
            if (i > 0 && _t[i] - _t[i - 1] > GapMs) Close(i);
            if (_v[i] is { } d && condition(d)) { if (start < 0) start = i; }
            else Close(i);
        }
        Close(_v.Length);
        return result;
    }

    /// <summary>
    /// Fewer than two samples give (0, 0).
    /// </summary>
    public static (int Count, double MaxSeconds) Gaps(IReadOnlyList<Sample> samples)
    {
        var count = 0;
        var maxSec = 0.0;
        for (var i = 1; i < samples.Count; i++)
        {
            var ms = samples[i].T - samples[i - 1].T;
            if (ms > GapMs) { count++; maxSec = Math.Max(maxSec, ms / 1000.0); }
        }
        return (count, maxSec);
    }
}

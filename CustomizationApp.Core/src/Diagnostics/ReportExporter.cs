/*
 * Writes one diagnosis record as two files with the same id in the export folder: a self-contained
 * HTML report and a CSV of the raw samples. Write is the entry point. It builds each text in a
 * StringBuilder through Html and Csv, then saves both files. The HTML takes labels and number
 * formats from the localized texts and culture, and HTML-encodes record text through E. The CSV
 * uses the invariant culture, so decimals always use a dot whatever the UI language.
 */
using System.Globalization;
using System.Text;
using System.Net;

namespace CustomizationApp.Core.Diagnostics;

/// <summary>
/// Diagnose-rapport (HTML) en ruwe data (CSV), naast elkaar in de exportmap.
/// Het rapport is zelfstandig (inline CSS, geen netwerk).
/// </summary>
public static class ReportExporter
{
    /// <summary>
    /// Read again on every access, so numbers follow the language that is active when the report is
    /// built.
    /// </summary>
    private static CultureInfo Culture => Localization.Texts.Culture;

    /// <summary>
    /// Creates the folder if it is missing and overwrites any earlier files for the same id;
    /// returns the two paths as (html, csv).
    /// </summary>
    public static (string Html, string Csv) Write(DiagnosisRecord r, string exportsDir)
    {
        Directory.CreateDirectory(exportsDir);
        var html = Path.Combine(exportsDir, r.Id + ".html");
        var csv = Path.Combine(exportsDir, r.Id + ".csv");
        // The page declares utf-8 in its meta tag, so it is written without a byte order mark.
        File.WriteAllText(html, Html(r), new UTF8Encoding(false));
        File.WriteAllText(csv, Csv(r), new UTF8Encoding(true)); // BOM: Excel leest NL aanhalingstekens goed
        return (html, csv);
    }

    /// <summary>
    /// Null becomes an empty string, so optional record text can be passed straight in.
    /// </summary>
    private static string E(string? s) => WebUtility.HtmlEncode(s ?? "");

    /// <summary>
    /// Shows at most one decimal in the UI culture, e.g. 72.46 with "°C" gives "72.5 °C" in a dot
    /// culture; 3.0 gives "3"; an empty unit drops the space; null gives a dash.
    /// </summary>
    private static string N(double? v, string unit) =>
        v is double d ? d.ToString("0.#", Culture) + (unit.Length > 0 ? " " + unit : "") : "—";

    private static string Html(DiagnosisRecord r)
    {
        var b = new StringBuilder();
        // The head is a plain raw string, not interpolated, so the CSS braces stay literal; only
        // the two placeholders are swapped in, and the title is encoded.
        b.Append("""
<!doctype html><html lang="{{LANG}}"><head><meta charset="utf-8"><title>{{TITLE}}</title><style>
body{font-family:Segoe UI,system-ui,sans-serif;background:#151a23;color:#e6e9ef;margin:0;padding:32px;line-height:1.5}
main{max-width:900px;margin:auto}h1{margin:0 0 4px}h2{margin-top:32px;font-size:18px}
.muted{color:#8a93a6}.card{background:#1d2330;border:1px solid #2a3242;border-radius:14px;padding:16px 20px;margin:12px 0}
table{width:100%;border-collapse:collapse;font-size:14px}td,th{padding:6px 8px;border-top:1px solid #2a3242;text-align:right}
td:first-child,th:first-child{text-align:left}.ind{border-color:rgba(245,158,11,.45)}.info{border-color:#2a3242}
</style></head><body><main>
""".Replace("{{LANG}}", Localization.Texts.Language)
   .Replace("{{TITLE}}", E(Localization.Texts.T("report.title"))));

        // header
        b.Append($"<h1>{E(r.Config.Name)}</h1><div class=muted>" +
                 $"{E(r.StartedAt.ToLocalTime().ToString("dd-MM-yyyy HH:mm", Culture))} · " +
                 E(Localization.Texts.T("report.duration", N(r.Details.ActualS, "s"),
                     r.Config.DurationS is int p ? Localization.Texts.T("report.planned", p) : Localization.Texts.T("report.manual"),
                     r.Markers.Count)) +
                 "</div>");
        if (r.Config.Note.Length > 0) b.Append($"<p>{E(r.Config.Note)}</p>");

        // conclusie-kaart
        b.Append($"<div class=card><b>{E(r.Conclusion)}</b><div class=muted>{E(r.Details.Line)}</div></div>");

        // rule-findings
        b.Append($"<h2>{E(Localization.Texts.T("report.findings"))}</h2>");
        // With no findings, a placeholder line appears and the loop below adds nothing.
        if (r.Findings.Count == 0) b.Append($"<p class=muted>{E(Localization.Texts.T("report.noFindings"))}</p>");
        foreach (var f in r.Findings)
        {
            // Each span becomes "start–end" clock text plus a suffix when it lies near a marker;
            // several spans are joined with commas.
            var where = string.Join(", ", f.Spans.Select(s => RuleEngine.Clock(s.StartT) + "–" + RuleEngine.Clock(s.EndT) + (s.NearMarker ? Localization.Texts.T("report.nearMarker") : "")));
            // Severity only picks the border colour class. Indication findings are amber,
            // everything else is neutral.
            b.Append($"<div class=\"card {(f.Severity == Severity.Indication ? "ind" : "info")}\"><b>{E(f.Title)}</b>" +
                     $"<div>{E(f.Text)}</div><div class=muted>{E(where)}</div></div>");
        }

        // stress-run
        if (r.Stress is { } s)
        {
            // Any missing stress value shows as a dash through N; the abort reason line is added
            // only when one is set.
            b.Append($"<h2>{E(Localization.Texts.T("report.stress"))}</h2><div class=card>{E(Localization.Texts.T("report.stressLine", N(s.Score, "/s"), N(s.TempMax, "°C"), N(s.ClockAvg, "MHz"), N(s.PowerAvg, "W"), N(s.ThrottleS, "s")))}" +
                     (s.AbortReason != null ? $"<div>{E(s.AbortReason)}</div>" : "") + "</div>");
        }

        // samenvatting per groep
        b.Append($"<h2>{E(Localization.Texts.T("report.summary"))}</h2><table><tr>{Localization.Texts.T("report.summaryHead")}</tr>");
        // Average and peak use the metric's own unit, while the sustained time is always in
        // seconds.
        foreach (var m in r.Summary)
            b.Append($"<tr><td>{E(m.Group)}</td><td>{E(m.Label)}</td><td>{N(m.Avg, m.Unit)}</td><td>{N(m.Peak, m.Unit)}</td><td>{N(m.SustainedS, "s")}</td></tr>");
        b.Append("</table>");

        // transparantie
        b.Append($"<h2>{E(Localization.Texts.T("report.details"))}</h2><table><tr>{Localization.Texts.T("report.detailsHead")}</tr>");
        // Shows, for each source, how many of its samples were valid out of the total.
        foreach (var a in r.Details.Availability)
            b.Append($"<tr><td>{E(a.Label)}</td><td>{a.Valid}/{a.Total}</td></tr>");
        b.Append("</table>");
        var env = r.Details.Environment;
        // Null counts as no, so an unknown state reads as "no"; the battery check below likewise
        // shows mains for null.
        string YesNo(bool? sp) => Localization.Texts.T(sp == true ? "report.yes" : "report.no");
        // This paragraph stays open; the PC line appended next closes it.
        b.Append($"<p class=muted>" + E(Localization.Texts.T("report.env", YesNo(env.Admin), YesNo(env.PawnIo), env.PowerPlan ?? "—", Localization.Texts.T(env.OnBattery == true ? "report.battery" : "report.mains"))));
        var pc = r.Details.Pc;
        b.Append($"<br>{E(pc.Cpu)} · {E(string.Join(", ", pc.Gpus))} · {N(pc.RamGb, "GB")} RAM · {E(pc.Windows)}</p>");
        if (r.Markers.Count > 0)
            b.Append($"<h2>{E(Localization.Texts.T("report.markers"))}</h2><p>{E(string.Join(", ", r.Markers.Select(m => $"{m.Index}: {RuleEngine.Clock(m.T)}")))}</p>");
        b.Append($"<p class=muted>{E(Localization.Texts.T("report.footer"))}</p></main></body></html>");
        return b.ToString();
    }

    private static string Csv(DiagnosisRecord r)
    {
        var inv = CultureInfo.InvariantCulture;
        // The header has t_ms, then one column per sensor in r.Sensors order, then five fixed
        // columns.
        var b = new StringBuilder("t_ms," + string.Join(",", r.Sensors.Select(s => s.Id))
              + ",net_down,net_up,ping_ms,loss_pct,stress_units\n");
        // A null value gives an empty cell; the invariant culture keeps commas out of numbers.
        string F(double? v) => v?.ToString(inv) ?? "";
        foreach (var x in r.Samples)
        {
            b.Append(x.T.ToString(inv));
            // Each row gets one cell per sensor. With 3 sensors but 2 values, the third cell is
            // empty; extra values beyond the sensor count are dropped.
            for (int i = 0; i < r.Sensors.Count; i++)
                b.Append(',').Append(i < x.V.Length ? F(x.V[i]) : "");
            // A sample without network data gives four empty cells, so column positions still
            // match the header.
            b.Append(',').Append(F(x.Net?.DownBps)).Append(',').Append(F(x.Net?.UpBps))
             .Append(',').Append(F(x.Net?.PingMs)).Append(',').Append(F(x.Net?.LossPercent))
             .Append(',').Append(x.StressUnits?.ToString(inv) ?? "").Append('\n');
        }
        return b.ToString();
    }
}

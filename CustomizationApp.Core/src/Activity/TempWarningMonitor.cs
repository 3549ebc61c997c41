using CustomizationApp.Core.Localization;
using CustomizationApp.Core.Sensors;
using CustomizationApp.Core.Settings;

namespace CustomizationApp.Core.Activity;

/// <summary>
/// Feuert, sobald eine Temperatur die Warnschwelle erreicht — EIN Eintrag pro
/// Ueberschreitung, nicht pro Messwert; wer unter Last dauerhaft 95 Grad hat,
/// soll nicht alle zwei Sekunden dieselbe Warnung sehen.
/// </summary>
public sealed class TempWarningMonitor
{
    private readonly ActivityLog _log;
    private readonly Func<AppSettings> _settings;
    /// <summary>
    /// A 90 degree threshold re-arms only at 85 or below; readings between 85 and 90 change
    /// nothing.
    /// </summary>
    private const double Hysteresis = 5;   // erst wieder warnen, wenn so weit gefallen
    /// <summary>
    /// Each key stays in here from the moment it trips until it cools down, whether that is one CPU
    /// key or one GPU key per hardware id.
    /// </summary>
    private readonly HashSet<string> _tripped = [];

    public TempWarningMonitor(ActivityLog log, Func<AppSettings> settings)
    {
        _log = log;
        _settings = settings;
    }

    public void Evaluate(IReadOnlyList<SensorReading> readings)
    {
        var s = _settings();
        var temps = readings.Where(r => r.Kind == SensorKind.Temperature).ToList();

        // Prefers names containing package or tctl; otherwise the hottest CPU temperature wins.
        // Readings without a value take no part (the sensor library reports such sensors, for
        // example without administrator rights).
        var cpu = Pick(temps.Where(r => r.Category == SensorCategory.Cpu).ToList(),
                       "package", "tctl");   // Package/Tctl = die eine Zahl, die zaehlt
        if (cpu is not null)
        {
            Check("cpu", cpu.Value!.Value, s.CpuTempWarnC, "CPU");
        }

        // AMD meldet Hotspot+Edge, Nvidia oft nur Core — erhitzt eher der Hotspot.
        foreach (var gpu in temps.Where(r => r.Category == SensorCategory.Gpu)
                                 .GroupBy(r => r.HardwareId))
        {
            // Each GPU is judged on its own, so one hot card does not hide another.
            var g = Pick(gpu.ToList(), "core");
            if (g is not null)
            {
                Check("gpu:" + gpu.Key, g.Value!.Value, s.GpuTempWarnC, "GPU");
            }
        }
    }

    private static SensorReading? Pick(List<SensorReading> candidates, params string[] preferred)
    {
        candidates = candidates.Where(r => r.Value is not null).ToList();
        if (candidates.Count == 0)
        {
            return null;
        }
        var pref = candidates.Where(r => preferred.Any(p =>
            r.Name.Contains(p, StringComparison.OrdinalIgnoreCase))).ToList();
        // With several matches the hottest one is taken; every candidate has a value here.
        return (pref.Count > 0 ? pref : candidates).MaxBy(r => r.Value);
    }

    private void Check(string key, double value, double threshold, string label)
    {
        if (value >= threshold)
        {
            if (_tripped.Add(key))   // nur einmal pro Ueberschreitung
            {
                _log.Add(ActivityKind.Warning, Texts.T("temp.warn", label, value));
            }
        }
        else if (value <= threshold - Hysteresis)
        {
            _tripped.Remove(key);
        }
    }
}

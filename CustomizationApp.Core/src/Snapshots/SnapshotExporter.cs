/*
 * Exports the latest sensor readings and their sample histories as two files that share one
 * timestamped name. The JSON file holds the readings and the histories keyed by id. The CSV has
 * one row per sample. Each reading's id is passed to the history callback once, and the CSV reuses
 * those collected lists, so both files describe the same data.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using CustomizationApp.Core.Sensors;
using CustomizationApp.Core.Storage;

namespace CustomizationApp.Core.Snapshots;

public static class SnapshotExporter
{
    /// Schrijft JSON (oorspronkelijke sensor-ids) + CSV (cellen gestript). Geeft de beide paden terug.
    public static (string Json, string Csv) Write(
        string dir,
        IReadOnlyList<SensorReading> latest,
        Func<string, IReadOnlyList<SamplePoint>> history,
        DateTimeOffset now)
    {
        Directory.CreateDirectory(dir);
        var invariant = CultureInfo.InvariantCulture;
        // The name has second resolution, so two exports within the same second get the same paths
        // and the later one overwrites the earlier files.
        var stamp = $"snapshot-{now:yyyyMMdd-HHmmss}";
        var jsonPath = Path.Combine(dir, stamp + ".json");
        var csvPath = Path.Combine(dir, stamp + ".csv");

        // ToDictionary throws if two readings share an Id.
        var histories = latest.ToDictionary(r => r.Id, r => history(r.Id));
        var snapshot = new
        {
            takenAt = now,
            sensors = latest,
            history = histories,
        };
        File.WriteAllText(jsonPath,
            JsonSerializer.Serialize(snapshot, JsonStore.Options),
            new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));

        var csv = new StringBuilder("sensorId,name,unit,unixMs,value\n");
        foreach (var r in latest)
        {
            var points = histories[r.Id];
            if (points.Count == 0)
            {
                // A reading with no history still gets one row, stamped with the export time and
                // carrying its current value.
                points = [new SamplePoint(now.ToUnixTimeMilliseconds(), r.Value)];
            }

            foreach (var p in points)
            {
                csv.Append(Field(r.Id)).Append(',')
                    .Append(Field(r.Name)).Append(',')
                    .Append(Field(r.Unit)).Append(',')
                    .Append(p.UnixMs.ToString(invariant)).Append(',')
                    .Append(p.Value?.ToString(invariant) ?? "").Append('\n');
            }
        }
        File.WriteAllText(csvPath, csv.ToString(), new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));

        return (jsonPath, csvPath);
    }

    /// <summary>
    /// Quotes a field that contains a comma, quote or newline and doubles any inner quotes, so a"b
    /// becomes "a""b".
    /// </summary>
    static string Field(string s) => s.IndexOfAny([',', '"', '\n']) >= 0
        ? "\"" + s.Replace("\"", "\"\"") + "\""
        : s;
}

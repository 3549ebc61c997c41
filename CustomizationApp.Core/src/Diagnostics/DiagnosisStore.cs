/*
 * Persists diagnosis measurements as one JSON file per record in a directory. It also keeps
 * append-only partial files written while a measurement runs, and an index file that caches one
 * list row per record. Save writes a record, removes its partial file and replaces its row in the
 * index. List rebuilds the index from the record files whenever the two disagree. ReadPartials
 * recovers interrupted measurements from partial files and renames unreadable ones aside. Saving,
 * deleting, appending and listing all take one lock object, so their file updates don't
 * interleave.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using CustomizationApp.Core.Bridge;

namespace CustomizationApp.Core.Diagnostics;

/// <summary>
/// One row of the cached index, built by Item from a full record plus the size of that record's
/// file on disk.
/// </summary>
public sealed record DiagnosisListItem(
    string Id,
    string Name,
    DateTimeOffset StartedAt,
    double ActualS,
    DiagnosisKind Kind,
    Complaint? Complaint,
    LoadKind Load,
    double? Score,
    string DetailsLine,
    string Conclusion,
    long SizeBytes,
    bool? HasIndications = null);

/// <summary>
/// A measurement rebuilt line by line from a partial file that never became a saved record.
/// </summary>
public sealed record PartialMeasurement(string Id, DiagnosisConfig Config, DateTimeOffset StartedAt,
    IReadOnlyList<SensorMeta> Sensors, IReadOnlyList<Sample> Samples, IReadOnlyList<Marker> Markers);

public sealed class DiagnosisStore
{
    const string IndexFile = "index.json";
    const string PartialExt = ".partial.ndjson";
    static JsonSerializerOptions Json => BridgeProtocol.Options;
    readonly object _gate;

    public DiagnosisStore(string dir, TimeProvider time)
    {
        Dir = dir;
        _gate = new object();
    }

    public string Dir { get; }
    public string ExportsDir => Path.Combine(Dir, "exports");

    string JsonPath(string id) => Path.Combine(Dir, id + ".json");
    string PartialPath(string id) => Path.Combine(Dir, id + PartialExt);

    public string NewId(DateTimeOffset localStart)
    {
        string baseId = localStart.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
        string id = baseId;
        int n = 2;
        // A base id taken by either a record or a partial file gets suffixes tried in order, such
        // as "-2" and then "-3", until both paths are free.
        while (File.Exists(JsonPath(id)) || File.Exists(PartialPath(id))) { id = $"{baseId}-{n}"; n++; }
        return id;
    }

    public void AppendPartial(string id, string line)
    {
        Directory.CreateDirectory(Dir);
        // The trailing newline keeps each appended JSON object on its own line, which ReadPartial
        // parses one line at a time.
        lock (_gate) File.AppendAllText(PartialPath(id), line + "\n");
    }

    public void DeletePartial(string id)
    {
        lock (_gate) { if (File.Exists(PartialPath(id))) File.Delete(PartialPath(id)); }
    }

    public void Save(DiagnosisRecord r)
    {
        Directory.CreateDirectory(Dir);
        lock (_gate)
        {
            string tmp = JsonPath(r.Id) + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(r, Json));
            // Writing to a temporary file and then moving it means a failed write never leaves a
            // truncated record under the real name.
            File.Move(tmp, JsonPath(r.Id), overwrite: true);
            if (File.Exists(PartialPath(r.Id))) File.Delete(PartialPath(r.Id));

            // Any existing row with this id is dropped before the new one is added, so re-saving
            // never duplicates a row; the size is measured after the move.
            var items = LoadIndexUnchecked().Where(i => i.Id != r.Id)
                .Append(Item(r, new FileInfo(JsonPath(r.Id)).Length));
            WriteIndex(items);
        }
    }

    public IReadOnlyList<DiagnosisListItem> List()
    {
        lock (_gate)
        {
            var byId = RecordFiles().ToDictionary(f => Path.GetFileNameWithoutExtension(f), f => f);
            var index = LoadIndexUnchecked();
            // The index counts as stale when its count differs from the record files or it names a
            // missing file; rebuilding reads every record, and unreadable ones are left out.
            if (index.Count != byId.Count || index.Any(i => !byId.ContainsKey(i.Id)))
            {
                index = byId.Select(kv =>
                {
                    var r = Get(kv.Key);
                    return r == null ? null : Item(r, new FileInfo(kv.Value).Length);
                }).Where(i => i is not null).Select(i => i!).ToList();
                WriteIndex(index);
            }
            return index.OrderByDescending(i => i.StartedAt).ToList();
        }
    }

    public DiagnosisRecord? Get(string id)
    {
        var path = JsonPath(id);
        if (!File.Exists(path)) return null;
        // Returns null both for a missing file and for malformed JSON; no lock is taken here.
        try { return JsonSerializer.Deserialize<DiagnosisRecord>(File.ReadAllText(path), Json); }
        catch (JsonException) { return null; }
    }

    public void Update(string id, string name, string note)
    {
        var r = Get(id) ?? throw new FileNotFoundException(id);
        // Going through Save rewrites the file and refreshes this record's index row in the same
        // step.
        Save(r with { Config = r.Config with { Name = name, Note = note } });
    }

    public bool Delete(string id)
    {
        lock (_gate)
        {
            if (!File.Exists(JsonPath(id))) return false;
            File.Delete(JsonPath(id));
            WriteIndex(LoadIndexUnchecked().Where(i => i.Id != id));
            return true;
        }
    }

    public IReadOnlyList<PartialMeasurement> ReadPartials()
    {
        if (!Directory.Exists(Dir)) return Array.Empty<PartialMeasurement>();
        var result = new List<PartialMeasurement>();
        foreach (var file in Directory.GetFiles(Dir, "*" + PartialExt))
        {
            PartialMeasurement? pm = null;
            try { pm = ReadPartial(file); } catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException or KeyNotFoundException or InvalidOperationException or FormatException) { }
            // A partial file that throws any listed exception or yields null gets ".bad" appended,
            // so the "*.partial.ndjson" pattern no longer matches it on later scans.
            if (pm != null) result.Add(pm);
            else { try { File.Move(file, file + ".bad", overwrite: true); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { } }
        }
        return result;
    }

    static PartialMeasurement? ReadPartial(string file)
    {
        string id = Path.GetFileName(file)[..^PartialExt.Length];
        DiagnosisConfig? cfg = null;
        DateTimeOffset startedAt = default;
        var sensors = new List<SensorMeta>();
        var samples = new List<Sample>();
        var markers = new List<Marker>();
        foreach (var line in File.ReadAllLines(file))
        {
            JsonDocument doc;
            // Lines that aren't valid JSON, such as a half-written last line, are skipped rather
            // than failing the file.
            try { doc = JsonDocument.Parse(line); } catch (JsonException) { continue; }
            using var _ = doc;   // returns the document's pooled buffers after this line
            // Lines without a "type" property, or with an unknown type, fall through the switch
            // and are ignored.
            var type = doc.RootElement.TryGetProperty("type", out var te) ? te.GetString() : null;
            switch (type)
            {
                case "header":
                    // A missing "config" or "startedAt" property throws KeyNotFoundException,
                    // which ReadPartials catches; a later header line overwrites an earlier one.
                    cfg = doc.RootElement.GetProperty("config").Deserialize<DiagnosisConfig>(Json);
                    startedAt = doc.RootElement.GetProperty("startedAt").GetDateTimeOffset();
                    break;
                case "sample":
                    // The sensor lists from every sample line are appended to one shared list.
                    sensors.AddRange(doc.RootElement.GetProperty("sensors").Deserialize<List<SensorMeta>>(Json) ?? new());
                    var s = doc.RootElement.GetProperty("sample").Deserialize<Sample>(Json);
                    if (s != null) samples.Add(s);
                    break;
                case "marker":
                    var mk = doc.RootElement.GetProperty("marker").Deserialize<Marker>(Json);
                    if (mk != null) markers.Add(mk);
                    break;
            }
        }
        // Without a header there is no config, so the file counts as unreadable and is renamed by
        // ReadPartials.
        if (cfg == null) return null;
        var fixedSamples = samples
            .Select(s => s.V.Length == sensors.Count ? s : s with { V = DiagnosisRecorder.Pad(s.V, sensors.Count) })
            .ToList();
        return new PartialMeasurement(id, cfg, startedAt, sensors, fixedSamples, markers);
    }

    IEnumerable<string> RecordFiles() =>
        Directory.Exists(Dir)
            ? Directory.GetFiles(Dir, "*.json").Where(f => !Path.GetFileName(f).Equals(IndexFile, StringComparison.OrdinalIgnoreCase))
            : Array.Empty<string>();

    /// <summary>
    /// Every caller already holds the lock; a missing or malformed index yields an empty list,
    /// which makes List rebuild it.
    /// </summary>
    List<DiagnosisListItem> LoadIndexUnchecked()
    {
        var path = Path.Combine(Dir, IndexFile);
        try
        {
            return File.Exists(path)
                ? JsonSerializer.Deserialize<List<DiagnosisListItem>>(File.ReadAllText(path), Json) ?? new()
                : new();
        }
        catch (JsonException) { return new(); }
    }

    void WriteIndex(IEnumerable<DiagnosisListItem> items)
    {
        Directory.CreateDirectory(Dir);
        // The index is overwritten in place, not written through a temporary file.
        File.WriteAllText(Path.Combine(Dir, IndexFile), JsonSerializer.Serialize(items.ToList(), Json));
    }

    /// <summary>
    /// Score is null when the record has no stress result; HasIndications is true when any finding
    /// has Indication severity.
    /// </summary>
    static DiagnosisListItem Item(DiagnosisRecord r, long size) => new(
        r.Id, r.Config.Name, r.StartedAt, r.Details.ActualS, r.Config.Kind, r.Config.Complaint, r.Config.Load,
        r.Stress?.Score, r.Details.Line, r.Conclusion, size, r.Findings.Any(f => f.Severity == Severity.Indication));
}

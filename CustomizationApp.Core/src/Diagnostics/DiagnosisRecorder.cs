/*
 * Accumulates diagnosis samples and markers under one lock and, when a sink is supplied, streams
 * each as one serialized JSON line, preceded once by a header line carrying the config and start
 * time. Sensors get columns in first-seen order, so each sample's value array is only as long as
 * the sensor list was when it was added. Snapshot later pads the older, shorter arrays to the
 * final sensor count.
 */
using System.Text.Json;
using CustomizationApp.Core.Bridge;
using CustomizationApp.Core.Sensors;

namespace CustomizationApp.Core.Diagnostics;

/// <summary>
/// 샘플·마커를 쌓고 부분(증분) JSONL 줄을 흘려보낸다.
/// 줄 형식: {"type":"header",...} / {"type":"sample",...} / {"type":"marker",...}.
/// 헤더는 첫 샘플·마커 때 나간다.
/// </summary>
public sealed class DiagnosisRecorder
{
    private readonly object _gate = new();
    private readonly List<SensorMeta> _sensors = [];
    /// <summary>
    /// Maps a reading Id to its column in _sensors and in every sample's V array; columns are only
    /// appended and never reordered.
    /// </summary>
    private readonly Dictionary<string, int> _index = [];
    private readonly List<Sample> _samples = [];
    private readonly List<Marker> _markers = [];
    private bool _headerWritten;

    public DiagnosisConfig Config { get; }
    public DateTimeOffset StartedAt { get; }

    public DiagnosisRecorder(DiagnosisConfig config, DateTimeOffset startedAt, Action<string>? partialSink = null)
    {
        Config = config;
        StartedAt = startedAt;
        _partialSink = partialSink;
    }

    private readonly Action<string>? _partialSink;

    public int SampleCount { get { lock (_gate) return _samples.Count; } }
    /// <summary>
    /// Returns a copy so callers can iterate without holding the lock.
    /// </summary>
    public IReadOnlyList<Marker> Markers { get { lock (_gate) return [.. _markers]; } }

    public void AddSample(long t, IReadOnlyList<SensorReading> readings,
                          NetSample? net, IReadOnlyList<TopProc>? top,
                          TargetSample? target, long? stressUnits)
    {
        lock (_gate)
        {
            // The header must precede the first sample line in the stream.
            WriteHeader();
            var added = new List<SensorMeta>();
            foreach (var r in readings)
                if (!_index.ContainsKey(r.Id))
                {
                    _index[r.Id] = _sensors.Count;
                    var meta = SensorMeta.From(r);
                    _sensors.Add(meta);
                    added.Add(meta);
                }
            var v = new double?[_sensors.Count];
            // Sensors absent from this call stay null. For example, readings A,B followed by B,C
            // give V [a,b] and then [null,b,c].
            foreach (var r in readings) v[_index[r.Id]] = r.Value;
            var sample = new Sample(t, v, net, top, target, stressUnits);
            _samples.Add(sample);
            // Only the sensors first seen in this call are included, so a reader rebuilds the
            // columns by appending them in order.
            Emit(new { type = "sample", sensors = added, sample });
        }
    }

    /// <summary>기록 중 지금 한 줄. 마크를 헤더보다 먼저 흘리지 않는다.</summary>
    public Marker Mark(long t)
    {
        lock (_gate)
        {
            WriteHeader();
            // Marker numbers start at 1 and follow the order of the calls.
            var m = new Marker(_markers.Count + 1, t);
            _markers.Add(m);
            Emit(new { type = "marker", marker = m });
            return m;
        }
    }

    /// <summary>종료 시 확정 스냅샷 — 모든 샘플의 v를 최종 센서 개수에 맞춰 정규화.</summary>
    public (IReadOnlyList<SensorMeta> Sensors, IReadOnlyList<Sample> Samples) Snapshot()
    {
        lock (_gate)
        {
            var n = _sensors.Count;
            // Pad fills the missing trailing columns with null, so [a,b] with n=3 becomes
            // [a,b,null].
            var samples = _samples.Select(s => s.V.Length == n ? s : s with { V = Pad(s.V, n) }).ToList();
            return ([.. _sensors], samples);
        }
    }

    internal static double?[] Pad(double?[] v, int n)
    {
        var r = new double?[n];
        Array.Copy(v, r, Math.Min(v.Length, n));
        return r;
    }

    private void WriteHeader()
    {
        if (_headerWritten) return;
        // The flag is set even without a sink, so no header is emitted later.
        _headerWritten = true;
        Emit(new { type = "header", config = Config, startedAt = StartedAt });
    }

    private void Emit(object line)
    {
        // Without a sink, data still accumulates; only the streaming is skipped.
        if (_partialSink is null) return;
        _partialSink(JsonSerializer.Serialize(line, BridgeProtocol.Options));
    }
}

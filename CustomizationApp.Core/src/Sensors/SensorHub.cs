using System.Collections.Concurrent;
using CustomizationApp.Core.Collections;

namespace CustomizationApp.Core.Sensors;

/// <summary>
/// Coordinates sensor sources and owns the history. Single-writer contract: exactly one thread
/// (the collector worker) calls <see cref="Tick"/>, so the per-key <see cref="RingBuffer{T}"/>
/// needs no locking. <see cref="Latest"/> and <see cref="History"/> may be read from any thread:
/// <see cref="Latest"/> reads a single volatile reference (an immutable snapshot the collector
/// replaces at the end of each tick) and <see cref="ConcurrentDictionary{TKey,TValue}"/> guards
/// membership, so neither can observe a half-updated collection.
/// </summary>
public sealed class SensorHub : IDisposable
{
    /// <summary>Samples kept per sensor; covers the 10-minute history at the 500 ms minimum refresh.</summary>
    public const int HistoryCapacity = 1200;

    /// <summary>How far back <see cref="History"/> reaches.</summary>
    public static readonly TimeSpan HistoryWindow = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Copied once in the constructor, so every tick reads and Dispose releases the same fixed set
    /// of sources.
    /// </summary>
    private readonly List<ISensorSource> _sources;
    /// <summary>
    /// Entries are added but never removed, so a sensor that disappears keeps its last samples
    /// until they age out of the History window.
    /// </summary>
    private readonly ConcurrentDictionary<string, RingBuffer<SamplePoint>> _history = new();
    private volatile IReadOnlyList<SensorReading> _latest = Array.Empty<SensorReading>();
    private TimeProvider _time;
    private Action<string, Exception>? _onSourceError;

    public SensorHub(IEnumerable<ISensorSource> sources, TimeProvider time,
                     Action<string, Exception>? onSourceError = null)
    {
        _sources = sources.ToList();
        _time = time;
        _onSourceError = onSourceError;
    }

    /// <summary>
    /// A source that throws mid-read is collected by its siblings rather than taking down the
    /// whole hub; the failure is reported through the constructor's error callback.
    /// </summary>
    public void Tick()
    {
        // One timestamp is taken per tick, so all readings from that tick share the same history
        // time.
        long now = _time.GetUtcNow().ToUnixTimeMilliseconds();
        var all = new List<SensorReading>();
        foreach (ISensorSource s in _sources)
        {
            try
            {
                all.AddRange(s.Read());
            }
            catch (Exception ex)
            {
                // A failing source adds nothing for this tick, and its sensors get no sample for
                // it. Whatever the sources returned is kept.
                _onSourceError?.Invoke(s.Name, ex);
            }
        }

        // Deduplicating before writing history keeps two colliding readings from feeding one
        // buffer twice in a tick.
        all = Deduplicate(all);

        foreach (SensorReading r in all)
        {
            RingBuffer<SamplePoint> buf = _history.GetOrAdd(r.Id,
                _ => new RingBuffer<SamplePoint>(HistoryCapacity));
            buf.Add(new SamplePoint(now, r.Value));
        }
        // The list is published only after history is written, so a reader that sees new Latest
        // values can already find their samples.
        _latest = all;
        Updated?.Invoke(all);
    }

    /// <summary>
    /// A safety net against sources emitting two readings under the same ID within one tick
    /// (e.g. two names that slug identically): the second of a colliding pair is given a "-2"
    /// suffix (the third "-3", and so on) instead of silently overwriting the first.
    /// </summary>
    private static List<SensorReading> Deduplicate(List<SensorReading> readings)
    {
        var seen = new Dictionary<string, int>();
        var result = new List<SensorReading>(readings.Count);
        foreach (SensorReading r in readings)
        {
            // A missing key yields 0, so the first occurrence gets n = 1 and keeps its ID
            // unchanged. Three readings "a" become "a", "a-2", "a-3".
            int n = seen.GetValueOrDefault(r.Id) + 1;
            seen[r.Id] = n;
            // A suffixed ID can still clash with a real ID such as "a-2"; this pass does not check
            // for that.
            result.Add(n == 1 ? r : r with { Id = $"{r.Id}-{n}" });
        }
        return result;
    }

    /// <summary>The most recent tick's readings; an empty list before the first tick completes.</summary>
    public IReadOnlyList<SensorReading> Latest => _latest;

    /// <summary>
    /// Samples within <see cref="HistoryWindow"/> ending now, oldest first; empty for an unknown
    /// sensor ID. Called on the UI thread to draw sparklines from the same buffer the collector fills.
    /// </summary>
    public IReadOnlyList<SamplePoint> History(string sensorId)
    {
        if (!_history.TryGetValue(sensorId, out RingBuffer<SamplePoint>? buf))
            return Array.Empty<SamplePoint>();
        // 10 minutes is 600000 ms. Points whose time equals the cutoff are kept.
        long cutoff = _time.GetUtcNow().ToUnixTimeMilliseconds() - (long)HistoryWindow.TotalMilliseconds;
        // The buffer is copied before filtering, so the query runs on a snapshot and not on the
        // live buffer.
        return buf.ToList().Where(p => p.UnixMs >= cutoff).ToList();
    }

    /// <summary>Raised on the worker thread after each tick; marshal before touching UI.</summary>
    public event Action<IReadOnlyList<SensorReading>>? Updated;

    public void Dispose()
    {
        foreach (ISensorSource s in _sources)
            s.Dispose();
    }
}

/// <summary>
/// An immutable sensor observation. <paramref name="Value"/> is nullable rather than NaN: null
/// means the sensor had no reading.
/// <paramref name="HardwareId"/> is the backend device key used to group sensors.
/// <see cref="HardwareName"/> may differ and is what the UI shows.
/// </summary>
public sealed record SensorReading(
    string Id, string HardwareId, string HardwareName,
    SensorCategory Category, SensorKind Kind,
    string Name, double? Value, string Unit);

/// <summary>One history sample; <see cref="Value"/> null means the sensor had no reading at that tick.</summary>
public sealed record SamplePoint(long UnixMs, double? Value);

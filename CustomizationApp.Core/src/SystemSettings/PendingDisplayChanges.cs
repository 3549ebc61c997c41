/*
 * Tracks, per display device, the mode to restore and a deadline after an unconfirmed resolution
 * or rate change. The caller looks up OriginalFor before Arm so that a chain of changes keeps the
 * first original. Keep then confirms everything, while TakeDue hands back expired entries to roll
 * back. TakeAll returns every pending entry regardless of deadline. Every member locks the same
 * gate.
 */
namespace CustomizationApp.Core.SystemSettings;

/// State machine voor het resolutie/verversing-veld: onthoud per scherm de oorspronkelijke
/// modus totdat de gebruiker bevestigt; rolt achteraf automatisch terug.
public sealed class PendingDisplayChanges
{
    readonly object _gate = new();
    /// <summary>
    /// Keyed by device name; arming a device again replaces both its stored original and its
    /// deadline.
    /// </summary>
    readonly Dictionary<string, (DisplayMode Original, DateTimeOffset Deadline)> _pending = new();
    TimeProvider _time;

    public PendingDisplayChanges(TimeProvider time) => _time = time;

    public bool Any
    {
        get
        {
            lock (_gate)
            {
                return _pending.Count > 0;
            }
        }
    }

    public int SecondsLeft
    {
        get
        {
            lock (_gate)
            {
                if (_pending.Count == 0) return 0;
                var now = _time.GetUtcNow();
                // Reports the longest remaining wait across devices, rounded up and never
                // negative: 2.1 seconds left gives 3.
                return _pending.Values.Max(p => Math.Max(0, (int)Math.Ceiling((p.Deadline - now).TotalSeconds)));
            }
        }
    }

    /// De te herstellen modus: de eerste oorspronkelijke waarde (vóór een eventuele reeks wijzigingen).
    public DisplayMode OriginalFor(string device, DisplayMode current)
    {
        lock (_gate)
        {
            return _pending.TryGetValue(device, out var p) ? p.Original : current;
        }
    }

    public void Arm(string device, DisplayMode original, TimeSpan timeout)
    {
        lock (_gate)
        {
            _pending[device] = (original, _time.GetUtcNow() + timeout);
        }
    }

    public IReadOnlyList<string> Keep()
    {
        lock (_gate)
        {
            // Returns the confirmed device names and forgets their originals, so none of them will
            // be rolled back.
            var keys = _pending.Keys.ToList();
            _pending.Clear();
            return keys;
        }
    }

    public IReadOnlyList<(string Device, DisplayMode Original)> TakeDue()
    {
        lock (_gate)
        {
            var now = _time.GetUtcNow();
            // The matches are materialized before removal because the dictionary cannot be changed
            // while it is being enumerated.
            var due = _pending
                .Where(kv => now >= kv.Value.Deadline)
                .Select(kv => (kv.Key, kv.Value.Original))
                .ToList();
            foreach (var (key, _) in due)
            {
                _pending.Remove(key);
            }
            return due;
        }
    }

    public IReadOnlyList<(string Device, DisplayMode Original)> TakeAll()
    {
        lock (_gate)
        {
            var all = _pending.Select(kv => (kv.Key, kv.Value.Original)).ToList();
            _pending.Clear();
            return all;
        }
    }
}

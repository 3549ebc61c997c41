namespace CustomizationApp.Core.Activity;

/// <summary>
/// Sitzungsweites Aktivitaetsprotokoll (Neuestes zuerst). Gehoert in Core und
/// NICHT ins Tray-Programm: Sensorwarnungen kommen vom Hintergrunddienst, die
/// Anzeige aber aus dem Vordergrund — eine Tray-primaere Instanz wuerde die
/// Warnung sonst nie zeigen, obwohl der Schutz laeuft.
/// </summary>
public sealed class ActivityLog
{
    public const int Capacity = 200;
    /// <summary>
    /// Newest entries sit at the front, so the list reads newest first.
    /// </summary>
    private readonly LinkedList<ActivityEntry> _entries = new();
    private readonly object _gate = new();
    private TimeProvider _time;

    public ActivityLog(TimeProvider time) => _time = time;

    /// <summary>Neue Eintraege — z.B. Konsole loggt live mit rein.</summary>
    public event Action<ActivityEntry>? Added;

    public IReadOnlyList<ActivityEntry> Recent
    {
        get { lock (_gate) return _entries.ToList(); }
    }

    public void Add(ActivityKind kind, string message)
    {
        // The timestamp is taken outside the lock, so entries added concurrently may end up
        // slightly out of time order.
        var entry = new ActivityEntry(_time.GetUtcNow().ToUnixTimeMilliseconds(), kind, message);
        lock (_gate)
        {
            _entries.AddFirst(entry);
            while (_entries.Count > Capacity)
            {
                // Trims the oldest entries until at most 200 remain.
                _entries.RemoveLast();
            }
        }
        // Raised outside the lock, so a handler that calls Recent cannot deadlock.
        Added?.Invoke(entry);
    }
}

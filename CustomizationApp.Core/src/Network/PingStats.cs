namespace CustomizationApp.Core.Network;

/// <summary>The ping figures the page shows for one target.</summary>
public sealed record PingInfo(string Target, double? LastMs, double? AverageMs, double? JitterMs, double LossPercent);

/// <summary>
/// A sliding window of the last <c>capacity</c> pings; null is a lost ping. Written by the ping
/// loop and read by the collector, so every member takes the lock.
/// </summary>
public sealed class PingStats(int capacity)
{
    private readonly Queue<double?> _window = new();
    private readonly object _gate = new();

    public void Add(double? rtt)
    {
        lock (_gate)
        {
            _window.Enqueue(rtt);
            while (_window.Count > capacity) _window.Dequeue();
        }
    }

    /// <summary>The newest ping; null when it was lost or none was sent yet.</summary>
    public double? LastMs { get { lock (_gate) return _window.Count == 0 ? null : _window.Last(); } }

    public double? AverageMs
    {
        get { lock (_gate) { var ok = Answered(); return ok.Count == 0 ? null : ok.Average(); } }
    }

    /// <summary>Mean absolute difference of consecutive answered pings; null below two.</summary>
    public double? JitterMs
    {
        get
        {
            lock (_gate)
            {
                var ok = Answered();
                return ok.Count < 2 ? null : Enumerable.Range(1, ok.Count - 1).Average(i => Math.Abs(ok[i] - ok[i - 1]));
            }
        }
    }

    /// <summary>Share of lost pings in the window, 0 when the window is empty.</summary>
    public double LossPercent
    {
        get { lock (_gate) return _window.Count == 0 ? 0 : _window.Count(v => v is null) * 100.0 / _window.Count; }
    }

    private List<double> Answered() => _window.Where(v => v is not null).Select(v => v!.Value).ToList();
}

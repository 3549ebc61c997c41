namespace CustomizationApp.Core.Network;

/// <summary>
/// Bytes sent and received per process, fed by the ETW thread and read by the collector. Bytes are
/// kept in one-second buckets, so memory stays bounded however busy the network is.
/// </summary>
public sealed class ProcessNetworkAggregator(TimeProvider time)
{
    /// <summary>
    /// Longer than any window Rates is asked for; Add drops older buckets itself, since in the tray
    /// Rates may not run for hours while ETW keeps adding.
    /// </summary>
    private const long KeepSeconds = 60;

    private readonly object _gate = new();
    private readonly Dictionary<int, SortedDictionary<long, (long Up, long Down)>> _byPid = new();

    public void Add(int pid, long sentBytes, long receivedBytes)
    {
        var second = time.GetUtcNow().ToUnixTimeSeconds();
        lock (_gate)
        {
            if (!_byPid.TryGetValue(pid, out var buckets)) _byPid[pid] = buckets = new();
            var b = buckets.GetValueOrDefault(second);
            buckets[second] = (b.Up + sentBytes, b.Down + receivedBytes);
            foreach (var old in buckets.Keys.TakeWhile(k => k < second - KeepSeconds).ToList()) buckets.Remove(old);
        }
    }

    /// <summary>
    /// Average rates over the last <paramref name="window"/>, busiest first. Buckets older than the
    /// window are dropped, and a process with none left is forgotten. The kept buckets run from the
    /// start of the oldest whole second to now, a little longer than the window, and the rates are
    /// over that time.
    /// </summary>
    public IReadOnlyList<(int Pid, double Up, double Down)> Rates(TimeSpan window)
    {
        var now = time.GetUtcNow();
        var oldest = (now - window).ToUnixTimeSeconds();
        var seconds = Math.Max(1, (now - DateTimeOffset.FromUnixTimeSeconds(oldest)).TotalSeconds);
        var rows = new List<(int Pid, double Up, double Down)>();
        lock (_gate)
        {
            foreach (var (pid, buckets) in _byPid.ToList())
            {
                foreach (var old in buckets.Keys.TakeWhile(k => k < oldest).ToList()) buckets.Remove(old);
                if (buckets.Count == 0) { _byPid.Remove(pid); continue; }
                rows.Add((pid, buckets.Values.Sum(b => b.Up) / seconds, buckets.Values.Sum(b => b.Down) / seconds));
            }
        }
        return rows.OrderByDescending(r => r.Up + r.Down).ToList();
    }
}

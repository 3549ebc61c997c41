/*
 * Measures per-adapter throughput, accumulates persistent usage totals and keeps rolling ping
 * statistics. Each SampleAdapters call diffs every adapter's byte counters against the previous
 * call's snapshot, divides by elapsed time, adds the byte deltas to the usage store and saves at
 * most once every 60 s. A background PingLoop, started by the constructor, pings the configured
 * target. It feeds a 20-sample window and, while fast mode is on, a separate 10-sample diagnostics
 * window. The loop also swaps the ping fields that the properties read. Dispose stops the loop and
 * saves usage once more.
 */
using System.Net.NetworkInformation;
using System.Net.Sockets;
using CustomizationApp.Core.Network;
using CustomizationApp.Core.Settings;

namespace CustomizationApp.Sources;

/// <summary>
/// Per-adapter throughput, continuous ping, and persistent usage totals.
/// Ping samples on its own loop every 2 s, with a 1 s burst mode for the
/// diagnostics page.
/// </summary>
public sealed class NetworkSource : IDisposable
{
    private readonly NetworkUsageStore _usage;
    private readonly Func<AppSettings> _settings;
    private readonly TimeProvider _time;

    /// <summary>
    /// Last byte counters per adapter ID, used as the baseline for the next sample.
    /// </summary>
    private readonly Dictionary<string, (long Down, long Up)> _previous = new();
    private DateTimeOffset _lastSample;
    private DateTimeOffset _lastSave;

    private volatile PingStats _ping = new(20);
    private string _pingTarget;
    private readonly CancellationTokenSource _cts = new();

    private volatile bool _fast;
    private volatile PingStats _diagPing = new(10);

    public NetworkSource(NetworkUsageStore usage, Func<AppSettings> settings, TimeProvider time)
    {
        _usage = usage;
        _settings = settings;
        _time = time;
        // Both start at construction time, so the first elapsed interval and the first 60 s save
        // countdown are measured from here.
        _lastSample = _lastSave = time.GetUtcNow();
        _pingTarget = settings().PingTarget;
        // Runs unawaited until Dispose cancels the token.
        _ = Task.Run(() => PingLoop(_cts.Token));
    }

    public UsageTotals Usage => _usage.Totals;
    public PingInfo Ping => new(_pingTarget, _ping.LastMs, _ping.AverageMs, _ping.JitterMs, _ping.LossPercent);

    /// <summary>Current per-adapter rates. Skips adapters the filter rejects (e.g. ones without an IP).</summary>
    public IReadOnlyList<AdapterInfo> SampleAdapters()
    {
        var now = _time.GetUtcNow();
        // Time since the previous call; rates are per second over this interval.
        var elapsed = now - _lastSample;
        _lastSample = now;

        var adapters = new List<AdapterInfo>();
        var seen = new HashSet<string>();
        long totalDown = 0, totalUp = 0;

        NetworkInterface[] nics;
        try { nics = NetworkInterface.GetAllNetworkInterfaces(); }
        catch (NetworkInformationException) { return adapters; }

        foreach (var nic in nics)
        {
            if (nic.OperationalStatus != OperationalStatus.Up) continue;
            if (nic.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel) continue;

            long down, up;
            IReadOnlyList<string> ips;
            try
            {
                var stats = nic.GetIPStatistics();
                down = stats.BytesReceived;
                up = stats.BytesSent;
                // Keeps IPv4 and IPv6 unicast addresses, except IPv6 link-local ones.
                ips = nic.GetIPProperties().UnicastAddresses
                    .Where(a => a.Address.AddressFamily is AddressFamily.InterNetwork or AddressFamily.InterNetworkV6
                                && !a.Address.IsIPv6LinkLocal)
                    .Select(a => a.Address.ToString()).ToList();
            }
            catch (NetworkInformationException) { continue; }

            if (!AdapterFilter.IsReal(nic.Name, ips.Count > 0)) continue;
            seen.Add(nic.Id);

            double downBps = 0, upBps = 0;
            // The first time an adapter is seen, its rates are 0 and nothing is counted; this call
            // only seeds its baseline.
            if (_previous.TryGetValue(nic.Id, out var prev))
            {
                downBps = ThroughputCalculator.BytesPerSecond(prev.Down, down, elapsed);
                upBps = ThroughputCalculator.BytesPerSecond(prev.Up, up, elapsed);
                // Negative deltas clamp to zero. For example, a counter reset from 5000 to 200
                // adds 0 instead of -4800.
                totalDown += Math.Max(0, down - prev.Down);
                totalUp += Math.Max(0, up - prev.Up);
            }
            _previous[nic.Id] = (down, up);

            adapters.Add(new AdapterInfo(nic.Id, nic.Name, nic.NetworkInterfaceType.ToString(), ips, downBps, upBps));
        }

        // Adapters that are down or filtered out lose their baseline. When they reappear, they
        // start fresh instead of counting bytes across the gap.
        foreach (var gone in _previous.Keys.Where(k => !seen.Contains(k)).ToList()) _previous.Remove(gone);

        _usage.Add(totalDown, totalUp);
        // Throttles disk writes to one per minute, while totals grow on every call.
        if (now - _lastSave >= TimeSpan.FromSeconds(60))
        {
            _lastSave = now;
            SaveUsage();
        }

        // Busiest adapters first, ranked by combined down and up rate.
        return adapters.OrderByDescending(a => a.DownBps + a.UpBps).ToList();
    }

    public void SaveUsage()
    {
        try { _usage.Save(); } catch (IOException) { } // persistence is best-effort
    }

    /// <summary>Diagnostics page bursts: 1 s ping into a separate 10-sample window.</summary>
    public void SetFastPing(bool on)
    {
        // A fresh window on each switch-on keeps earlier bursts out of the diagnostics figures.
        if (on) _diagPing = new PingStats(10);
        _fast = on;
    }

    public (double? LastMs, double LossPercent) DiagnosticPing => (_diagPing.LastMs, _diagPing.LossPercent);

    private async Task PingLoop(CancellationToken ct)
    {
        using var ping = new System.Net.NetworkInformation.Ping();
        while (!ct.IsCancellationRequested)
        {
            var target = _settings().PingTarget;
            // Settings are re-read on every iteration, and a target change resets the 20-sample
            // window so results from different hosts aren't mixed.
            if (target != _pingTarget)
            {
                _pingTarget = target;
                _ping = new PingStats(20);
            }

            double? rtt;
            try
            {
                var reply = await ping.SendPingAsync(target, 1000);
                // A non-success status records null, which counts as a lost sample.
                rtt = reply.Status == IPStatus.Success ? reply.RoundtripTime : null;
            }
            catch (Exception) { rtt = null; } // treat any send failure as a lost sample

            _ping.Add(rtt);
            if (_fast) _diagPing.Add(rtt);

            // Waits 1 s in fast mode and 2 s otherwise. Cancellation during the wait ends the
            // loop.
            try { await Task.Delay(_fast ? 1000 : 2000, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }
        }
    }

    public void Dispose()
    {
        // Stops the ping loop, then writes the final usage totals.
        _cts.Cancel();
        SaveUsage();
    }
}

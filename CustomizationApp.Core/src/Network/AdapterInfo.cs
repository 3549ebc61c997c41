namespace CustomizationApp.Core.Network;

/// <summary>One network adapter with its current rates in bytes per second.</summary>
public sealed record AdapterInfo(
    string Id, string Name, string Type, IReadOnlyList<string> LocalIps, double DownBps, double UpBps);

/// <summary>Which adapters count as the machine's own connections.</summary>
public static class AdapterFilter
{
    /// <summary>
    /// Name parts of adapters that only carry other adapters' traffic (virtual switches, VM
    /// networks, tunnels, packet filters); counting them would add the same bytes twice.
    /// </summary>
    private static readonly string[] Virtual =
    [
        "virtual", "vethernet", "vmware", "virtualbox", "hyper-v", "loopback", "pseudo",
        "filter", "tunnel", "teredo", "isatap", "6to4", "miniport",
    ];

    public static bool IsReal(string name, bool hasIp) =>
        hasIp && !Virtual.Any(v => name.Contains(v, StringComparison.OrdinalIgnoreCase));
}

public static class ThroughputCalculator
{
    /// <summary>
    /// Bytes per second between two counter readings; 0 when no time passed or the counter went
    /// back (adapter reset or wraparound).
    /// </summary>
    public static double BytesPerSecond(long previous, long current, TimeSpan elapsed) =>
        elapsed <= TimeSpan.Zero || current < previous ? 0 : (current - previous) / elapsed.TotalSeconds;
}

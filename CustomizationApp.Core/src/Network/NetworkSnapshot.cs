namespace CustomizationApp.Core.Network;

/// <summary>Everything the page's network view shows, posted once per tick.</summary>
public sealed record NetworkSnapshot(
    IReadOnlyList<AdapterInfo> Adapters, PingInfo Ping, string? PublicIp, WifiInfo? Wifi, WifiState WifiState,
    UsageTotals Usage, IReadOnlyList<ProcessNetRow> PerProcess);

/// <summary>One process's network rates in bytes per second.</summary>
public sealed record ProcessNetRow(int Pid, string Name, double Up, double Down);

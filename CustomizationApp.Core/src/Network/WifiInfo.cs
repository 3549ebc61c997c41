using System.Globalization;

namespace CustomizationApp.Core.Network;

/// <summary>The connected Wi-Fi network as netsh reports it.</summary>
public sealed record WifiInfo(
    string Ssid, int? SignalPercent, double? ReceiveMbps, double? TransmitMbps, string? RadioType, int? Channel);

/// <summary>
/// Reads the text of <c>netsh wlan show interfaces</c>. The labels are translated by Windows, so
/// fields are found by what stays the same in every language: the SSID label, a "%" value for the
/// signal, "(Mb" on the rate labels ("(Mbps)", German "(MBit/s)", French "(Mbits/s)"), an "802.11"
/// value for the radio type.
/// </summary>
public static class WifiInfoParser
{
    public static WifiInfo? Parse(string output)
    {
        var fields = Fields(output);
        var ssid = fields.FirstOrDefault(f => f.Key == "SSID").Value;
        if (string.IsNullOrEmpty(ssid)) return null;

        var rates = fields.Where(f => f.Key.Contains("(Mb", StringComparison.OrdinalIgnoreCase))
            .Select(f => Number(f.Value)).ToList();
        var signal = fields.FirstOrDefault(f => f.Value.EndsWith('%')).Value;
        var channel = fields.FirstOrDefault(f => IsChannel(f.Key)).Value;
        return new WifiInfo(
            ssid,
            signal is null ? null : (int?)Number(signal.TrimEnd('%')),
            rates.ElementAtOrDefault(0),
            rates.ElementAtOrDefault(1),
            fields.FirstOrDefault(f => f.Value.StartsWith("802.11", StringComparison.Ordinal)).Value,
            channel is null ? null : (int?)Number(channel));
    }

    /// <summary>Unavailable when netsh lists no wireless interface at all (only a sentence).</summary>
    public static WifiState State(string output) =>
        Parse(output) is not null ? WifiState.Connected
        : Fields(output).Count == 0 ? WifiState.Unavailable
        : WifiState.Disconnected;

    private static List<KeyValuePair<string, string>> Fields(string output) =>
        output.Split('\n')
            .Select(l => l.Split(" : ", 2))
            .Where(p => p.Length == 2)
            .Select(p => new KeyValuePair<string, string>(p[0].Trim(), p[1].Trim()))
            .ToList();

    /// <summary>Channel in the languages the program speaks; Dutch "Kanaal", German "Kanal", French "Canal".</summary>
    private static bool IsChannel(string key) =>
        key is "Channel" or "Kanaal" or "Kanal" or "Canal";

    private static double? Number(string s) =>
        double.TryParse(s.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : null;
}

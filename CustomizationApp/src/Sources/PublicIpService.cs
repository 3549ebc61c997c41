using System.Net;
using System.Net.Http;
using CustomizationApp.Core.Settings;

namespace CustomizationApp.Sources;

/// <summary>
/// Resolves the public (external) IP every 5 minutes off the UI thread. opt-in via settings;
/// null means either disabled, offline, or the last fetch failed.
/// </summary>
public sealed class PublicIpService : IDisposable
{
    private readonly Func<AppSettings> _settings;
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(5) };
    private readonly CancellationTokenSource _cts = new();

    public PublicIpService(Func<AppSettings> settings)
    {
        _settings = settings;
        // The loop starts at construction, so the first fetch happens without any call to
        // Refresh().
        _ = Task.Run(() => Loop(_cts.Token));
    }

    public string? Current { get; private set; }

    /// <summary>Force a refresh now (e.g. after the toggle is turned back on).</summary>
    public void Refresh() => _ = Task.Run(Fetch);

    private async Task Loop(CancellationToken ct)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromMinutes(5));
        // Fetches once immediately so Current is filled before the first five-minute tick.
        await Fetch();
        while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false)) await Fetch();
    }

    private async Task Fetch()
    {
        // The setting is read on every fetch, so disabling it clears Current at the next run.
        if (!_settings().PublicIpEnabled) { Current = null; return; }
        try
        {
            var text = (await _http.GetStringAsync("https://api.ipify.org")).Trim();
            // A reply that does not parse as an IP address is stored as null rather than as text.
            Current = IPAddress.TryParse(text, out _) ? text : null;
        }
        catch (Exception)
        {
            Current = null;
        }
    }

    public void Dispose()
    {
        // Cancelling ends the periodic loop; a fetch already running may still finish afterwards.
        _cts.Cancel();
        _http.Dispose();
    }
}

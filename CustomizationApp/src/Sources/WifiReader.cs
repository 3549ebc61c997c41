/*
 * Runs a background loop that starts netsh to list wireless interfaces whenever the supplied
 * predicate allows, then parses the output into the WifiInfo and WifiState exposed by Current and
 * State. Any failure other than cancellation resets them to null and Disconnected, and Dispose
 * cancels the loop.
 */
using System.Diagnostics;
using CustomizationApp.Core.Network;

namespace CustomizationApp.Sources;

/// <summary>Own ~5 s loop: <c>netsh wlan show interfaces</c> parsed into state/signal/link/SSID.</summary>
public sealed class WifiReader : IDisposable
{
    private readonly Func<bool> _shouldPoll;
    private readonly CancellationTokenSource _cts = new();

    public WifiInfo? Current { get; private set; }
    public WifiState State { get; private set; } = WifiState.Disconnected;

    public WifiReader(Func<bool> shouldPoll)
    {
        _shouldPoll = shouldPoll;
        _ = Task.Run(() => Loop(_cts.Token));
    }

    private async Task Loop(CancellationToken ct)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(5));
        // The do-while polls once right away, then once per five-second tick.
        do
        {
            // Inside a do-while, continue jumps to the tick wait, so a false predicate skips this
            // round without spinning and keeps the last values.
            if (!_shouldPoll()) continue;
            try
            {
                var startInfo = new ProcessStartInfo("netsh", "wlan show interfaces")
                    { RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true };
                using var process = Process.Start(startInfo)!;
                // Output is read to the end before waiting for exit, so netsh cannot stall on a
                // full output pipe.
                var output = await process.StandardOutput.ReadToEndAsync(ct);
                await process.WaitForExitAsync(ct);
                Current = WifiInfoParser.Parse(output);
                State = WifiInfoParser.State(output);
            }
            catch (OperationCanceledException) { break; }
            catch (Exception)
            {
                Current = null;
                State = WifiState.Disconnected;
            }
        }
        while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false));
    }

    public void Dispose() => _cts.Cancel();
}

/*
 * Tests the plain calculations behind the network and process views. These are ping statistics
 * over a sliding window, throughput from byte counters, adapter filtering, daily and monthly usage
 * totals, per-process network rates, process CPU percent and the kill guard. Wi-Fi text parsing in
 * several languages and the stress runner are tested too. Clock-driven parts use a
 * FakeTimeProvider; only StressRunner runs real threads and sleeps.
 */
using CustomizationApp.Core.Diagnostics;
using CustomizationApp.Core.Network;
using CustomizationApp.Core.Processes;
using Microsoft.Extensions.Time.Testing;

namespace CustomizationApp.Core.Tests;

public sealed class NetworkTests
{
    [Fact]
    public void PingStats_WindowAverageJitterAndLoss()
    {
        // Keeps the last four results; null stands for a lost ping.
        var p = new PingStats(4);
        Assert.Equal((null, null, null, 0d), (p.LastMs, p.AverageMs, p.JitterMs, p.LossPercent));
        // The window ends as 10, lost, 30, 20. Last is 20 and the average of the replies is 20.
        // Jitter is 15, the mean of 30 - 10 and 30 - 20, and loss is one in four.
        foreach (var rtt in new double?[] { 100, 10, null, 30, 20 }) p.Add(rtt);

        // 100 has left the window of four.
        Assert.Equal((20d, 20d, 15d, 25d), (p.LastMs, p.AverageMs, p.JitterMs, p.LossPercent));
        // Adding a loss leaves lost, 30, 20, lost: two of four, so 50 %.
        p.Add(null);
        Assert.Null(p.LastMs);
        Assert.Equal(50, p.LossPercent);
    }

    [Fact]
    public void Throughput_AndAdapterFilter()
    {
        // 2000 - 1000 bytes over 2 s is 500.
        Assert.Equal(500, ThroughputCalculator.BytesPerSecond(1000, 2000, TimeSpan.FromSeconds(2)));
        // A counter that went down gives 0, and so does zero elapsed time.
        Assert.Equal(0, ThroughputCalculator.BytesPerSecond(5000, 100, TimeSpan.FromSeconds(1)));
        Assert.Equal(0, ThroughputCalculator.BytesPerSecond(0, 100, TimeSpan.Zero));

        // Only adapters passed true qualify, and virtual switch and filter driver names are
        // rejected even then.
        Assert.True(AdapterFilter.IsReal("Ethernet", true));
        Assert.False(AdapterFilter.IsReal("Wi-Fi", false));
        Assert.False(AdapterFilter.IsReal("vEthernet (Default Switch)", true));
        Assert.False(AdapterFilter.IsReal("Wi-Fi-WFP Native MAC Layer LightWeight Filter-0000", true));
    }

    [Fact]
    public void UsageTotals_RollOverByLocalDayAndMonth_AndComeBackFromDisk()
    {
        var time = new FakeTimeProvider(new DateTimeOffset(2026, 1, 31, 22, 30, 0, TimeSpan.Zero));
        // 22:30 UTC is 23:30 in the +1 h zone, the last hour of the month locally.
        time.SetLocalTimeZone(TimeZoneInfo.CreateCustomTimeZone("plus1", TimeSpan.FromHours(1), "plus1", "plus1"));
        var path = Path.Combine(Fixture.TempDir(), "usage.json");
        var store = new NetworkUsageStore(path, time);
        store.Add(100, 10);
        store.Add(50, 5);
        // Both adds fall on the same local day and month.
        Assert.Equal(new UsageTotals("2026-01-31", 150, 15, "2026-01", 150, 15), store.Totals);

        // 23:30 UTC is already February locally.
        time.Advance(TimeSpan.FromHours(1));
        store.Add(1, 1);
        Assert.Equal(new UsageTotals("2026-02-01", 1, 1, "2026-02", 1, 1), store.Totals);
        // A day later the day total restarts at 2, while the month reaches 3.
        time.Advance(TimeSpan.FromDays(1));
        store.Add(2, 2);
        store.Save();

        var again = new NetworkUsageStore(path, time);
        // A new store on the saved file restores the same totals.
        Assert.Equal(new UsageTotals("2026-02-02", 2, 2, "2026-02", 3, 3), again.Totals);
        time.Advance(TimeSpan.FromDays(1));
        // With no Add, reading the totals after another day already shows the day as empty, while
        // the month keeps 3.
        Assert.Equal(new UsageTotals("2026-02-03", 0, 0, "2026-02", 3, 3), again.Totals);
    }

    [Fact]
    public void PerProcessRates_OverTheTimeKept_BusiestFirst_OldBucketsDroppedOnAdd()
    {
        // Starting half a second past a whole second makes the bucket edges matter.
        var time = new FakeTimeProvider(DateTimeOffset.UnixEpoch.AddDays(1).AddSeconds(0.5));
        var agg = new ProcessNetworkAggregator(time);
        agg.Add(1, 1100, 0);
        time.Advance(TimeSpan.FromSeconds(3));
        agg.Add(2, 0, 4400);
        // Over 5.5 s, pid 2's 4400 gives 800, and pid 1's 2200 and 550 give 400 and 100; pid 2 is
        // busier and comes first.
        agg.Add(1, 1100, 550);

        // The kept buckets run from 2.5 s before the window's start: 5.5 s in all.
        Assert.Equal([(2, 0d, 800d), (1, 400d, 100d)], agg.Rates(TimeSpan.FromSeconds(5)));
        time.Advance(TimeSpan.FromSeconds(6));
        // Six seconds later both adds are outside the 5 s window.
        Assert.Empty(agg.Rates(TimeSpan.FromSeconds(5)));

        // Without Rates, Add itself forgets what is older than a minute.
        agg.Add(3, 600, 0);
        time.Advance(TimeSpan.FromSeconds(61));
        agg.Add(3, 0, 0);
        // The 600 from 61 s earlier is gone even over a two-minute window, leaving only the zero
        // add.
        Assert.Equal([(3, 0d, 0d)], agg.Rates(TimeSpan.FromMinutes(2)));
    }

    [Fact]
    public void ProcessCpuPercent_AndKillGuard()
    {
        // One second of CPU time (2 - 1) over 1 s on 4 cores is 25 %.
        Assert.Equal(25, ProcessMath.CpuPercent(TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(1), 4));
        // 9 s over 1 s on 4 cores would be 225 %, capped at 100; zero elapsed time gives 0.
        Assert.Equal(100, ProcessMath.CpuPercent(TimeSpan.Zero, TimeSpan.FromSeconds(9), TimeSpan.FromSeconds(1), 4));
        Assert.Equal(0, ProcessMath.CpuPercent(TimeSpan.Zero, TimeSpan.FromSeconds(1), TimeSpan.Zero, 4));

        // Refused: pids 0 and 4, and a pid equal to the second argument.
        Assert.True(ProcessGuard.CanKill(1234, 99));
        Assert.False(ProcessGuard.CanKill(0, 99));
        Assert.False(ProcessGuard.CanKill(4, 99));
        Assert.False(ProcessGuard.CanKill(99, 99));
    }

    [Fact]
    public void WifiParser_ReadsConnectedDisconnectedAndMissing()
    {
        const string connected = """

            There is 1 interface on the system:

                Name                   : Wi-Fi
                Description            : Intel(R) Wi-Fi 6 AX201 160MHz
                State                  : connected
                SSID                   : Home : 5G
                BSSID                  : aa:bb:cc:dd:ee:ff
                Radio type             : 802.11ax
                Channel                : 36
                Receive rate (Mbps)    : 1201
                Transmit rate (Mbps)   : 864,5
                Signal                 : 92%
            """;
        // The SSID keeps its own " : ", and the comma decimal 864,5 parses as 864.5.
        Assert.Equal(new WifiInfo("Home : 5G", 92, 1201, 864.5, "802.11ax", 36), WifiInfoParser.Parse(connected));
        Assert.Equal(WifiState.Connected, WifiInfoParser.State(connected));

        const string german = """
                Name                   : WLAN
                Status                 : Verbunden
                SSID                   : Zuhause
                Funktyp                : 802.11ac
                Kanal                  : 44
                Empfangsrate (MBit/s)  : 866,7
                Übertragungsrate (MBit/s) : 650
                Signal                 : 88%
            """;
        // German labels and a comma decimal parse the same way.
        Assert.Equal(new WifiInfo("Zuhause", 88, 866.7, 650, "802.11ac", 44), WifiInfoParser.Parse(german));
        const string french = """
                Nom                    : Wi-Fi
                État                   : connecté
                SSID                   : Maison
                Type de radio          : 802.11n
                Canal                  : 6
                Réception (Mbits/s)    : 144.4
                Transmission (Mbits/s) : 130
                Signal                 : 75 %
            """;
        // French labels, a space before % and a dot decimal.
        Assert.Equal(new WifiInfo("Maison", 75, 144.4, 130, "802.11n", 6), WifiInfoParser.Parse(french));

        const string disconnected = """
                Name                   : Wi-Fi
                Status                 : niet verbonden
                Radiostatus            : Hardware Aan
            """;
        // A disconnected interface gives no info but still a Disconnected state; without an
        // interface the state is Unavailable.
        Assert.Null(WifiInfoParser.Parse(disconnected));
        Assert.Equal(WifiState.Disconnected, WifiInfoParser.State(disconnected));
        Assert.Equal(WifiState.Unavailable, WifiInfoParser.State("There is no wireless interface on the system.\r\n"));
    }

    [Fact]
    public void StressRunner_CountsUnitsBetweenTakesAndStops()
    {
        var runner = new StressRunner();
        runner.Start(2);
        // Two worker threads run for 200 ms so that some units are counted.
        Thread.Sleep(200);
        Assert.True(runner.TakeUnits() > 0);
        runner.Stop();
        // Drains the units counted before the stop; none arrive in the next 50 ms.
        runner.TakeUnits();
        Thread.Sleep(50);
        Assert.Equal(0, runner.TakeUnits());
        // ThreadCount and CpuTime still report the finished run after Stop.
        Assert.Equal(2, runner.ThreadCount);
        Assert.True(runner.CpuTime > TimeSpan.Zero);
    }
}

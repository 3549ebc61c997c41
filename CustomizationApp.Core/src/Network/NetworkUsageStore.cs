using CustomizationApp.Core.Storage;

namespace CustomizationApp.Core.Network;

/// <summary>Bytes moved today and this month, by local date ("yyyy-MM-dd", "yyyy-MM").</summary>
public sealed record UsageTotals(string Day, long DayDown, long DayUp, string Month, long MonthDown, long MonthUp);

/// <summary>
/// Persistent usage totals. A new local day starts the day totals at zero, a new month the month
/// totals; both roll over on read too, so a quiet night does not show yesterday as today.
/// </summary>
public sealed class NetworkUsageStore
{
    private readonly string _path;
    private readonly TimeProvider _time;
    private readonly object _gate = new();
    private UsageTotals _totals;

    public NetworkUsageStore(string path, TimeProvider time)
    {
        _path = path;
        _time = time;
        _totals = JsonStore.Load(path, () => new UsageTotals("", 0, 0, "", 0, 0));
    }

    public UsageTotals Totals { get { lock (_gate) return Roll(); } }

    public void Add(long down, long up)
    {
        lock (_gate)
        {
            var t = Roll();
            _totals = t with
            {
                DayDown = t.DayDown + down, DayUp = t.DayUp + up,
                MonthDown = t.MonthDown + down, MonthUp = t.MonthUp + up,
            };
        }
    }

    public void Save()
    {
        UsageTotals t;
        lock (_gate) t = _totals;
        JsonStore.Save(_path, t);
    }

    private UsageTotals Roll()
    {
        var now = _time.GetLocalNow();
        var day = now.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        var month = day[..7];
        if (_totals.Month != month) _totals = new UsageTotals(day, 0, 0, month, 0, 0);
        else if (_totals.Day != day) _totals = _totals with { Day = day, DayDown = 0, DayUp = 0 };
        return _totals;
    }
}

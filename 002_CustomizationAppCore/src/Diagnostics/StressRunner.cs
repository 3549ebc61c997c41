using System.Diagnostics;

namespace CustomizationApp.Core.Diagnostics;

/// <summary>
/// The CPU load of a load diagnosis: worker threads that call <see cref="StressMath.WorkUnit"/>
/// until stopped. Units are counted so the score can be taken per tick.
/// </summary>
public sealed class StressRunner
{
    private readonly List<Thread> _threads = [];
    private volatile bool _stop;
    private long _units;
    private long _workTicks;

    public int ThreadCount => _threads.Count;

    /// <summary>Time the workers spent working, taken off the app's own CPU time in the overhead figure.</summary>
    public TimeSpan CpuTime => TimeSpan.FromTicks(Interlocked.Read(ref _workTicks));

    public void Start(int threads)
    {
        for (var i = 0; i < threads; i++)
        {
            var seed = i + 1L;
            var t = new Thread(() => Work(seed)) { IsBackground = true, Name = $"Stress {i}" };
            _threads.Add(t);
            t.Start();
        }
    }

    /// <summary>Units done since the previous call.</summary>
    public long TakeUnits() => Interlocked.Exchange(ref _units, 0);

    public void Stop()
    {
        _stop = true;
        foreach (var t in _threads) t.Join();
    }

    private void Work(long seed)
    {
        var sw = Stopwatch.StartNew();
        var x = seed;
        while (!_stop)
        {
            x = StressMath.WorkUnit(x);
            Interlocked.Increment(ref _units);
        }
        Interlocked.Add(ref _workTicks, sw.Elapsed.Ticks);
    }
}

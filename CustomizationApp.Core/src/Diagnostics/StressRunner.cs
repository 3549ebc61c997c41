using System.Diagnostics;
using System.Runtime.InteropServices;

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

    /// <summary>
    /// The workers' own CPU time, taken off the app's own CPU time in the overhead figure. On Windows
    /// each worker reads its thread's CPU time when it stops; elsewhere its wall time stands in.
    /// </summary>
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
        var ticks = sw.Elapsed.Ticks;
        // Kernel and user time are FILETIME counts of 100 ns, the unit of TimeSpan ticks.
        if (OperatingSystem.IsWindows() && GetThreadTimes(GetCurrentThread(), out _, out _, out var kernel, out var user))
            ticks = kernel + user;
        Interlocked.Add(ref _workTicks, ticks);
    }

    [DllImport("kernel32.dll")]
    private static extern IntPtr GetCurrentThread();

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetThreadTimes(IntPtr thread, out long creation, out long exit, out long kernel, out long user);
}

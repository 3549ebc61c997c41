/*
 * Enumerates running processes on each Sample() call and builds one row per process, combining CPU
 * time and working set with the GPU figures and five-second network rates from the injected
 * samplers. It then returns the ten highest per metric. CPU percent comes from the change in
 * processor time between consecutive Sample() calls, so each call's CPU snapshot and timestamp
 * become the baseline for the next. The latest rows and names are swapped in as whole dictionaries
 * and serve SampleTarget, ListForPicker and NameOf without re-enumerating processes. Only
 * ListForPicker calls Sample() itself, and only when no rows exist yet.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using CustomizationApp.Core.Diagnostics;
using CustomizationApp.Core.Network;
using CustomizationApp.Core.Processes;

namespace CustomizationApp.Sources;

/// <summary>
/// Samples per-process CPU / RAM / GPU / Net and exposes the top lists plus PID-level access for
/// the attention-target sampler. The CPU% needs two samples, so <c>Sample()</c> should run periodically.
/// </summary>
public sealed class ProcessSampler
{
    private const int Top = 10;
    private readonly int _ownPid;

    private readonly GpuEngineSampler _gpu;
    private readonly ProcessNetworkAggregator _net;
    private readonly TimeProvider _time;

    /// <summary>
    /// Processor time per PID from the previous Sample(); a PID missing here gets 0% CPU on its
    /// first appearance.
    /// </summary>
    private Dictionary<int, TimeSpan> _previousCpu;
    private DateTimeOffset _previousAt;
    private Dictionary<int, string> _names = new();

    /// <summary>
    /// Replaced as a whole at the end of Sample() rather than mutated, so readers on other threads
    /// see either the old or the new set of rows.
    /// </summary>
    private volatile Dictionary<int, ProcessRow> _lastRows = new();

    public ProcessSampler(GpuEngineSampler gpu, ProcessNetworkAggregator net, TimeProvider time)
    {
        _gpu = gpu;
        _net = net;
        _time = time;
        _ownPid = Environment.ProcessId;
        _previousCpu = [];
        // Starting the clock here makes the first Sample()'s elapsed time run from construction to
        // that call.
        _previousAt = time.GetUtcNow();
    }

    public ProcessTops Sample()
    {
        var now = _time.GetUtcNow();
        var elapsed = now - _previousAt;
        _previousAt = now;

        var gpus = _gpu.SampleByPid();
        // Download and upload rates are summed into one figure per PID, taken over a five-second
        // window.
        var nets = _net.Rates(TimeSpan.FromSeconds(5)).ToDictionary(r => r.Pid, r => r.Down + r.Up);
        var rows = new List<ProcessRow>();
        var snapshot = new Dictionary<int, TimeSpan>();
        var names = new Dictionary<int, string>();
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                // A process that exits or denies access while its properties are read is dropped
                // from this pass's rows.
                try
                {
                    // PIDs 0 and 4 are skipped before any property is read, so they never appear
                    // in the rows or the CPU baseline.
                    if (process.Id is 0 or 4) continue;
                    var cpuTime = process.TotalProcessorTime;
                    snapshot[process.Id] = cpuTime;
                    names[process.Id] = process.ProcessName;
                    // Example: a PID at 2 s of processor time last pass and 3 s now, with 2 s
                    // elapsed, sends those values and the logical processor count to
                    // ProcessMath.CpuPercent; a newly seen PID scores 0 until the next pass.
                    var cpu = _previousCpu.TryGetValue(process.Id, out var previous)
                        ? ProcessMath.CpuPercent(previous, cpuTime, elapsed, Environment.ProcessorCount)
                        : 0;
                    rows.Add(new ProcessRow(
                        process.Id, process.ProcessName, cpu, process.WorkingSet64,
                        gpus.GetValueOrDefault(process.Id), nets.GetValueOrDefault(process.Id)));
                }
                catch (Exception)
                {
                }
            }
        }
        // The new snapshot holds only processes read in this pass, so exited PIDs drop out of the
        // baseline.
        _previousCpu = snapshot;
        _names = names;
        _lastRows = rows.ToDictionary(r => r.Pid);
        // The CPU and RAM lists take the ten highest whatever their value; the GPU and network
        // lists keep only rows above zero, so they can hold fewer than ten.
        return new ProcessTops(
            [.. rows.OrderByDescending(r => r.CpuPercent).Take(Top)],
            [.. rows.OrderByDescending(r => r.RamBytes).Take(Top)],
            [.. rows.Where(r => r.GpuPercent > 0).OrderByDescending(r => r.GpuPercent).Take(Top)],
            [.. rows.Where(r => r.NetBps > 0).OrderByDescending(r => r.NetBps).Take(Top)]);
    }

    /// <summary>Rows seen by the most recent Sample() call.</summary>
    public IReadOnlyCollection<ProcessRow> LastRows => _lastRows.Values;

    /// <summary>
    /// Snapshot a target's own CPU/RAM/GPU/Net via the last cached Sample(). Returns null when the
    /// process has exited or its PID was reused by another process.
    /// </summary>
    public TargetSample? SampleTarget(TargetProcess target)
    {
        // Reads only the cached rows, so the figures are as old as the last Sample().
        if (!_lastRows.TryGetValue(target.Pid, out var row)) return null;
        var startMs = StartUnixMs(target.Pid);
        // The PID's current start time goes to TargetMatcher.IsSame with the target, so a PID now
        // held by a different process can be rejected; an unreadable start time also yields null.
        if (startMs is null || !TargetMatcher.IsSame(target, target.Pid, startMs.Value)) return null;
        // A zero network rate is reported as null rather than 0.
        return new TargetSample(row.CpuPercent, row.RamBytes, row.GpuPercent, row.NetBps > 0 ? row.NetBps : null);
    }

    /// <summary>
    /// List of running processes for the picker UI. Sorted: visible windows first, then CPU desc,
    /// then name. Performs a fresh Sample() if the cache is empty.
    /// </summary>
    public IReadOnlyList<(int Pid, string Name, long StartUnixMs, double CpuPercent, bool HasWindow)> ListForPicker()
    {
        // If no Sample() has run before, every CPU figure from this one is 0.
        if (_lastRows.Count == 0) Sample();
        var entries = new List<(int Pid, string Name, long StartUnixMs, double CpuPercent, bool HasWindow)>();
        foreach (var row in _lastRows.Values)
        {
            try
            {
                // Each row's process is reopened to read its start time and window handle;
                // processes that have exited or deny access are left out.
                using var process = Process.GetProcessById(row.Pid);
                entries.Add((row.Pid, row.Name, new DateTimeOffset(process.StartTime).ToUnixTimeMilliseconds(),
                             row.CpuPercent, process.MainWindowHandle != IntPtr.Zero));
            }
            catch (Exception)
            {
            }
        }
        // Sorting the bool descending puts windowed processes first, e.g. a windowed process at 1%
        // ranks above a windowless one at 50%.
        return [.. entries.OrderByDescending(x => x.HasWindow).ThenByDescending(x => x.CpuPercent).ThenBy(x => x.Name)];
    }

    private static long? StartUnixMs(int pid)
    {
        // Returns null when the process cannot be opened or its start time cannot be read.
        try { using var process = Process.GetProcessById(pid); return new DateTimeOffset(process.StartTime).ToUnixTimeMilliseconds(); }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Names come from the last Sample(); an unknown PID 1234 yields "PID 1234".
    /// </summary>
    public string NameOf(int pid) => _names.GetValueOrDefault(pid) ?? $"PID {pid}";

    public bool Kill(int pid)
    {
        // ProcessGuard.CanKill receives this process's own PID alongside the target's.
        if (!ProcessGuard.CanKill(pid, _ownPid)) return false;
        try
        {
            using var process = Process.GetProcessById(pid);
            // Passing false ends only this process, not its child processes.
            process.Kill(false);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }
}

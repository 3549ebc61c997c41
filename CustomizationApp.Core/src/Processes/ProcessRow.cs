namespace CustomizationApp.Core.Processes;

/// <summary>One process in the top lists: CPU and GPU as a share of the machine, network in bytes/s.</summary>
public sealed record ProcessRow(int Pid, string Name, double CpuPercent, long RamBytes, double GpuPercent, double NetBps);

public static class ProcessMath
{
    /// <summary>
    /// CPU time used between two readings as a share of the whole machine (all logical cores),
    /// 0 to 100: 1 s of CPU time in 1 s on 4 cores is 25 %. 0 when no time passed.
    /// </summary>
    public static double CpuPercent(TimeSpan previous, TimeSpan current, TimeSpan elapsed, int logicalCores)
    {
        if (elapsed <= TimeSpan.Zero || logicalCores <= 0) return 0;
        var used = (current - previous).TotalSeconds / (elapsed.TotalSeconds * logicalCores) * 100;
        return Math.Clamp(used, 0, 100);
    }
}

public static class ProcessGuard
{
    /// <summary>The idle process (0), System (4) and the app itself are never stopped.</summary>
    public static bool CanKill(int pid, int ownPid) => pid is not (0 or 4) && pid != ownPid;
}

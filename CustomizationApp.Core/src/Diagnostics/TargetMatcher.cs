using System;

namespace CustomizationApp.Core.Diagnostics;

/// Zielbindung: derselbe Prozess, wenn die PID gleich ist und die Startzeit
/// hoechstens eine Sekunde abweicht.
public static class TargetMatcher
{
    /// <summary>
    /// The start-time tolerance keeps a reused PID from matching a different process.
    /// </summary>
    public static bool IsSame(TargetProcess target, int pid, long startUnixMs) =>
        target.Pid == pid && Math.Abs(target.StartUnixMs - startUnixMs) <= 1000;
}

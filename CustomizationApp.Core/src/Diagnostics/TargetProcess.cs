/*
 * Immutable record identifying a process by PID, name and start time in Unix milliseconds.
 */
namespace CustomizationApp.Core.Diagnostics;

public sealed record TargetProcess(int Pid, string Name, long StartUnixMs);

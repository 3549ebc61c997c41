namespace CustomizationApp.Core.SystemSettings;

/// <summary>A Windows power scheme as powercfg lists it.</summary>
public sealed record PowerPlan(string Id, string Name, bool Active);

/// <summary>A display with its current mode and the practical modes from <see cref="DisplayModes.Normalize"/>.</summary>
public sealed record MonitorInfo(
    string DeviceName, string Name, bool Primary, DisplayMode Current, IReadOnlyList<DisplayMode> Modes,
    bool HdrSupported, bool HdrOn);

namespace CustomizationApp.Core.Settings;

/// <summary>
/// Persisted application settings (stored as JSON via
/// <see cref="Storage.JsonStore"/>). Immutable record; <see cref="Normalize"/> clamps values so a
/// hand-edited settings file can never produce nonsense (e.g. a 1 ms refresh).
/// </summary>
/// <param name="Language">UI language code (empty or unsupported: the installer's or Windows' language, else English).</param>
public sealed record AppSettings(
    int RefreshIntervalMs = 1000,
    string PingTarget = "1.1.1.1",
    bool PublicIpEnabled = true,
    bool AutostartEnabled = false,
    double CpuTempWarnC = 90,
    double GpuTempWarnC = 85,
    string StartupMode = AppSettings.StartupModes.Tray,
    string UpdateSource = "",
    bool AutoUpdateCheck = true,
    string Language = "")
{
    /// <summary>
    /// Normalize never touches the bool flags, since any bool value is valid. Out-of-range numbers
    /// snap to the nearest bound, so a refresh of 100 becomes 500 and 9000 becomes 5000. An unknown
    /// startup mode falls back to tray.
    /// </summary>
    public AppSettings Normalize() => this with
    {
        RefreshIntervalMs = Math.Clamp(RefreshIntervalMs, 500, 5000),
        PingTarget = string.IsNullOrWhiteSpace(PingTarget) ? "1.1.1.1" : PingTarget.Trim(),
        CpuTempWarnC = Math.Clamp(CpuTempWarnC, 50, 110),
        GpuTempWarnC = Math.Clamp(GpuTempWarnC, 50, 110),
        StartupMode = StartupMode is StartupModes.Tray or StartupModes.Minimized or StartupModes.Window
            ? StartupMode
            : StartupModes.Tray,
        UpdateSource = (UpdateSource ?? "").Trim().Trim('"'),
        Language = Localization.Languages.Normalize(Language),
    };

    /// <summary>
    /// Only these three values survive Normalize; matching is exact and case-sensitive.
    /// </summary>
    public static class StartupModes
    {
        public const string Tray = "tray";
        public const string Minimized = "minimized";
        public const string Window = "window";
    }
}

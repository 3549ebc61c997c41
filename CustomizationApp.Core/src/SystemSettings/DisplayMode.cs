/*
 * Represents a display mode as width, height and refresh rate, and filters and sorts lists of such
 * modes for selection.
 */
namespace CustomizationApp.Core.SystemSettings;

/// <summary>
/// Record equality compares all three values, and the Distinct calls rely on that.
/// </summary>
public sealed record DisplayMode(int Width, int Height, int Hz);

/// <summary>
/// Normalize orders by pixel count, then width, then rate, so 2560x1440@144 comes before
/// 2560x1440@60, which comes before 1920x1080. RatesFor applies no filtering of its own.
/// </summary>
public static class DisplayModes
{
    /// Practische modi: zet oude/triviale resoluties en onlogische verversingen weg.
    public static IReadOnlyList<DisplayMode> Normalize(IEnumerable<DisplayMode> modes) =>
        modes.Where(m => m.Width >= 800 && m.Height >= 600 && m.Hz > 1)
            .Distinct()
            .OrderByDescending(m => m.Width * m.Height)
            .ThenByDescending(m => m.Width)
            .ThenByDescending(m => m.Hz)
            .ToList();

    /// Verversingen die bij deze resolutie bestaan (afnemend).
    public static IReadOnlyList<int> RatesFor(IEnumerable<DisplayMode> modes, int width, int height) =>
        modes.Where(m => m.Width == width && m.Height == height)
            .Select(m => m.Hz)
            .Distinct()
            .OrderByDescending(h => h)
            .ToList();
}

using System.Text;

namespace CustomizationApp.Core.Sensors;

/// <summary>
/// Stable sensor identity across ticks - a key that doesn't churn when the readout is re-sorted
/// or regrouped - in the format "{category}/{hardwareIndex}/{sensorKind}/{sanitizedName}".
/// </summary>
public static class SensorIds
{
    /// <summary>
    /// Hardware index sits in the key, so two identical devices get different IDs. Reordering the
    /// hardware changes them.
    /// </summary>
    public static string Make(SensorCategory category, int hardwareIndex, SensorKind kind, string name)
        => $"{Slug(category.ToString())}/{hardwareIndex}/{Slug(kind.ToString())}/{Slug(name)}";

    /// <summary>
    /// Lowercases, replaces each run of non-[a-z0-9] characters with a single '-', and trims
    /// leading/trailing '-'. "Package" -> "package"; "Fan #2 (CPU)" -> "fan-2-cpu".
    /// </summary>
    public static string Slug(string s)
    {
        // Capacity is set to the input length because the slug is never longer than the input.
        var sb = new StringBuilder(s.Length);
        bool lastWasDash = false;
        foreach (char c in s.ToLowerInvariant())
        {
            bool keep = c is (>= 'a' and <= 'z') or (>= '0' and <= '9');
            if (keep)
            {
                sb.Append(c);
                lastWasDash = false;
            }
            else if (!lastWasDash && sb.Length > 0)
            {
                sb.Append('-');
                lastWasDash = true;
            }
        }
        // Only one trailing dash can be left, since runs collapse. An input with no letters or
        // digits gives an empty slug.
        return sb.ToString().TrimEnd('-');
    }
}

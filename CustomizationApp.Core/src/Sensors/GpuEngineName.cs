using System.Text.RegularExpressions;

namespace CustomizationApp.Core.Sensors;

/// <summary>
/// Parses GPU Engine performance counter instance names. WDDM rows look like
/// <c>pid_1234_luid_0x00000000_0x0000C217_engtype_3D</c>; rows without an engtype suffix
/// don't match.
/// </summary>
public static partial class GpuEngineName
{
    /// <summary>
    /// The middle ".*" is greedy, so if "_engtype_" appears twice the engine type is taken after
    /// the last one.
    /// </summary>
    [GeneratedRegex(@"^pid_(\d+)_.*_engtype_(.+)$")]
    private static partial Regex Pattern();

    public static bool TryParse(string instance, out int pid, out string engineType)
    {
        Match m = Pattern().Match(instance);
        if (!m.Success)
        {
            pid = 0; engineType = "";
            return false;
        }
        // A digit run too long for int makes int.Parse throw instead of returning false.
        pid = int.Parse(m.Groups[1].Value);
        engineType = m.Groups[2].Value;
        return true;
    }
}

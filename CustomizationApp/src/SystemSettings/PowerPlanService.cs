using System.Text.RegularExpressions;
using CustomizationApp.Core.SystemSettings;

namespace CustomizationApp.SystemSettings;

/// <summary>Windows power schemes through powercfg.</summary>
public static partial class PowerPlanService
{
    /// <summary>The hidden Ultimate Performance template, added by duplicating it.</summary>
    public const string UltimateTemplate = "e9a42b02-d5df-448d-aa00-03f14749eb61";

    /// <summary>
    /// A line of <c>powercfg /list</c>: the label is translated, so only the GUID, the name in
    /// brackets and the trailing star of the active scheme are read.
    /// </summary>
    [GeneratedRegex(@"([0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12})\s+\((.*)\)\s*(\*)?\s*$")]
    private static partial Regex SchemeLine();

    public static IReadOnlyList<PowerPlan> List() =>
        ProcessRunner.RunChecked("powercfg.exe", "/list").Split('\n')
            .Select(l => SchemeLine().Match(l.TrimEnd('\r')))
            .Where(m => m.Success)
            .Select(m => new PowerPlan(m.Groups[1].Value.ToLowerInvariant(), m.Groups[2].Value, m.Groups[3].Success))
            .ToList();

    public static void Activate(string id) => ProcessRunner.RunChecked("powercfg.exe", "/setactive", id);

    public static void AddUltimate() => ProcessRunner.RunChecked("powercfg.exe", "-duplicatescheme", UltimateTemplate);
}

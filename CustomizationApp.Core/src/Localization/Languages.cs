using System.Text.RegularExpressions;

namespace CustomizationApp.Core.Localization;

/// <summary>
/// The supported interface languages. The order of <see cref="Supported"/> is the column order of
/// every row in <see cref="Texts"/>: Dutch, English, German, French.
/// </summary>
public static partial class Languages
{
    public static string[] Supported { get; } = ["nl", "en", "de", "fr"];

    /// <summary>Fallback when neither the user, the installer nor Windows names a supported language.</summary>
    public const string Fallback = "en";

    /// <summary>A two-letter code, optionally followed by a region: "nl", "NL-be", "de_AT".</summary>
    [GeneratedRegex(@"^\s*([A-Za-z]{2})(?:[-_][A-Za-z0-9]+)*\s*$")]
    private static partial Regex Pattern();

    /// <summary>
    /// The supported two-letter code for <paramref name="code"/>, case and region folded
    /// ("NL-be" gives "nl"), or "" when it names no supported language.
    /// </summary>
    public static string Normalize(string? code)
    {
        var m = Pattern().Match(code ?? "");
        if (!m.Success) return "";
        var two = m.Groups[1].Value.ToLowerInvariant();
        return Array.IndexOf(Supported, two) >= 0 ? two : "";
    }

    /// <summary>
    /// The language to use: the user's setting first, then the installer's choice from the
    /// registry, then Windows' UI language; the first that is supported wins, else English.
    /// </summary>
    public static string Resolve(string? settings, string? registry, string? uiTwoLetter) =>
        new[] { settings, registry, uiTwoLetter }.Select(Normalize).FirstOrDefault(c => c.Length > 0)
        ?? Fallback;
}

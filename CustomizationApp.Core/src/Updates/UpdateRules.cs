namespace CustomizationApp.Core.Updates;

/// <summary>What one update source gave; a manifest only with <see cref="SourceOutcome.Found"/>.</summary>
public sealed record SourceResult(string Location, SourceOutcome Outcome, UpdateManifest? Manifest = null);

/// <summary>
/// The result of a check: State "available" (with the chosen source), "upToDate" or "error" with
/// Error "badSignature", "invalid" or "unreachable", the endings of the update.err.* texts.
/// </summary>
public sealed record UpdateDecision(string State, SourceResult? Chosen, string? Error);

public static class UpdateSources
{
    /// <summary>
    /// The manifest locations in the order they are read: the user's own source first when set,
    /// then the built-in web address and folder. A folder or web address gets latest.json.
    /// </summary>
    public static IReadOnlyList<string> All(string? userSource, string defaultUrl, string defaultFolder) =>
        new[] { userSource, defaultUrl, defaultFolder }
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .Select(s => Manifest(s!.Trim()))
            .ToList();

    private static string Manifest(string location)
    {
        if (location.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) return location;
        if (!UpdateRules.IsLocal(location)) return location.TrimEnd('/') + "/latest.json";
        // A Windows path keeps its backslashes wherever the core runs.
        var separator = location.Contains('\\') ? '\\' : Path.DirectorySeparatorChar;
        return location.TrimEnd('\\', '/') + separator + "latest.json";
    }
}

public static class UpdateRules
{
    public static readonly TimeSpan CheckInterval = TimeSpan.FromHours(1);

    public static bool IsCheckDue(DateTimeOffset? last, DateTimeOffset now) =>
        last is not { } l || now - l >= CheckInterval;

    /// <summary>Anything that is no http(s) address is a file path (local or network share).</summary>
    public static bool IsLocal(string location) =>
        !(Uri.TryCreate(location, UriKind.Absolute, out var u) && (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps));

    /// <summary>The package location: an absolute address or path as it is, a relative one beside the manifest.</summary>
    public static string ResolvePackage(string manifestLocation, string url)
    {
        if (!IsLocal(url) || Path.IsPathFullyQualified(url) || url.StartsWith(@"\\", StringComparison.Ordinal)) return url;
        if (!IsLocal(manifestLocation)) return new Uri(new Uri(manifestLocation), url).ToString();
        var cut = manifestLocation.LastIndexOfAny(['\\', '/']);
        return cut < 0 ? url : manifestLocation[..(cut + 1)] + url;
    }

    /// <summary>Packages are downloaded over https only.</summary>
    public static bool IsAllowedUrl(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var u) && u.Scheme == Uri.UriSchemeHttps;

    public static UpdateDecision Decide(IReadOnlyList<SourceResult> results, string currentVersion)
    {
        var found = results.Where(r => r.Outcome == SourceOutcome.Found && r.Manifest is not null)
            .OrderByDescending(r => ParseVersion(r.Manifest!.Version))
            .FirstOrDefault();
        if (found is not null)
        {
            return ParseVersion(found.Manifest!.Version) > (ParseVersion(currentVersion) ?? new Version(0, 0))
                ? new UpdateDecision("available", found, null)
                : new UpdateDecision("upToDate", null, null);
        }
        // A bad signature is the most serious news, then a broken manifest, then a dead source;
        // sources that all lack a manifest count as invalid.
        var error = results.Any(r => r.Outcome == SourceOutcome.BadSignature) ? "badSignature"
            : results.Any(r => r.Outcome == SourceOutcome.Invalid) ? "invalid"
            : results.Any(r => r.Outcome == SourceOutcome.Unreachable) ? "unreachable"
            : "invalid";
        return new UpdateDecision("error", null, error);
    }

    /// <summary>"1.2.3" or "1.2.3-beta+abc" as a version; a suffix after '-' or '+' is left out.</summary>
    internal static Version? ParseVersion(string? text) =>
        Version.TryParse((text ?? "").Split('-', '+')[0], out var v) ? v : null;
}

/*
 * Tests for update checking. Manifests are signed with a throwaway P-256 key, then parsed and
 * verified, and tampering is detected. Further tests cover choosing the newest found source or the
 * most severe error, building the source list, resolving package paths, and the one-hour check
 * interval.
 */
using System.Security.Cryptography;
using System.Text;
using CustomizationApp.Core.Updates;

namespace CustomizationApp.Core.Tests;

public sealed class UpdateTests
{
    /// <summary>
    /// A fresh key pair for the test class whose public half, exported as PEM, is what verification
    /// checks against.
    /// </summary>
    private static readonly ECDsa Key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private static readonly string PublicPem = Key.ExportSubjectPublicKeyInfoPem();

    /// <summary>
    /// Signs the SignedText of a manifest with an empty signature using SHA-256 and DER-encoded
    /// ECDSA, then embeds the base64 signature in manifest JSON. The hash field is fixed at 64 hex
    /// characters.
    /// </summary>
    private static string Signed(string version, string url = "pchub-1.zip", string notes = "Fixes")
    {
        var sha = new string('a', 64);
        var unsigned = new UpdateManifest(version, url, sha, notes, "");
        var sig = Convert.ToBase64String(Key.SignData(Encoding.UTF8.GetBytes(unsigned.SignedText()),
            HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence));
        return $$"""{"version":"{{version}}","url":"{{url}}","sha256":"{{sha}}","notes":"{{notes}}","signature":"{{sig}}"}""";
    }

    /// <summary>
    /// The location is "src" plus the version, so a test can tell which source was chosen.
    /// </summary>
    private static SourceResult Found(string version) =>
        new("src" + version, SourceOutcome.Found, UpdateManifest.Parse(Signed(version)));

    [Fact]
    public void Manifest_ParsesAndVerifies_TamperedFieldFails()
    {
        var m = UpdateManifest.Parse(Signed("1.2.0"))!;
        Assert.Equal(("1.2.0", "pchub-1.zip", "Fixes"), (m.Version, m.Url, m.Notes));
        // Version and url are part of the signed text, so changing either breaks the signature.
        // Bad base64 returns false, and so does the app's own key, which differs from the test
        // key.
        Assert.True(UpdateSigner.Verify(m, PublicPem));
        Assert.False(UpdateSigner.Verify(m with { Url = "https://elsewhere/x.zip" }, PublicPem));
        Assert.False(UpdateSigner.Verify(m with { Version = "9.0.0" }, PublicPem));
        Assert.False(UpdateSigner.Verify(m with { Signature = "not base64!" }, PublicPem));
        Assert.False(UpdateSigner.Verify(m, UpdateKeys.PublicKeyPem));

        // Parse returns null for broken JSON, a version that is not a number, a hash of the wrong
        // length, or a manifest missing its signature with an empty hash.
        Assert.Null(UpdateManifest.Parse("{ nope"));
        Assert.Null(UpdateManifest.Parse(Signed("1.2.0").Replace("\"version\":\"1.2.0\"", "\"version\":\"soon\"")));
        Assert.Null(UpdateManifest.Parse(Signed("1.2.0").Replace(new string('a', 64), "abc")));
        Assert.Null(UpdateManifest.Parse("""{"version":"1.0.0","url":"x","sha256":"","notes":""}"""));

        var file = Path.Combine(Fixture.TempDir(), "p.zip");
        File.WriteAllText(file, "abc");
        // The file hash is the lowercase hex SHA-256 of the file's bytes.
        Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", UpdateSigner.FileSha256(file));
    }

    [Fact]
    public void Decide_ChoosesNewestFound_ElseReportsTheWorstError()
    {
        SourceResult R(SourceOutcome o) => new("x", o);

        // The highest version wins regardless of list order, and an unreachable source is ignored
        // once something is found.
        var d = UpdateRules.Decide([R(SourceOutcome.Unreachable), Found("1.1.0"), Found("1.3.0"), Found("1.2.0")], "1.0.0");
        Assert.Equal(("available", "src1.3.0"), (d.State, d.Chosen!.Location));
        Assert.Equal("upToDate", UpdateRules.Decide([Found("1.0.0"), R(SourceOutcome.BadSignature)], "1.0.0").State);
        // 0.9.0 is older than the running 1.0.0-beta, so no update is offered.
        Assert.Equal("upToDate", UpdateRules.Decide([Found("0.9.0")], "1.0.0-beta").State);

        // Errors rank badSignature over invalid over unreachable, and sources that are all missing
        // report invalid.
        string? Err(params SourceOutcome[] o) => UpdateRules.Decide(o.Select(R).ToList(), "1.0.0").Error;
        Assert.Equal("badSignature", Err(SourceOutcome.Unreachable, SourceOutcome.Invalid, SourceOutcome.BadSignature));
        Assert.Equal("invalid", Err(SourceOutcome.Unreachable, SourceOutcome.Invalid, SourceOutcome.Missing));
        Assert.Equal("unreachable", Err(SourceOutcome.Missing, SourceOutcome.Unreachable));
        Assert.Equal("invalid", Err(SourceOutcome.Missing, SourceOutcome.Missing));
    }

    [Fact]
    public void Sources_PackagePathsAndSchedule()
    {
        // Each base gets latest.json appended without doubling slashes, a blank base is dropped,
        // and a path already ending in .json is kept as is.
        Assert.Equal(["https://mine.test/u/latest.json", "https://updates.test/latest.json", @"C:\PCHub builds\updates\latest.json"],
            UpdateSources.All("https://mine.test/u", "https://updates.test/", @"C:\PCHub builds\updates"));
        Assert.Equal(["https://updates.test/latest.json", @"D:\x.json"], UpdateSources.All(" ", "https://updates.test/", @"D:\x.json"));

        // A relative package name resolves against the manifest's folder, using backslashes for
        // UNC paths, while an absolute URL is kept.
        Assert.Equal("https://updates.test/u/pchub-1.zip", UpdateRules.ResolvePackage("https://updates.test/u/latest.json", "pchub-1.zip"));
        Assert.Equal("https://cdn.test/p.zip", UpdateRules.ResolvePackage(@"C:\u\latest.json", "https://cdn.test/p.zip"));
        Assert.Equal(@"\\nas\u\zips\p.zip", UpdateRules.ResolvePackage(@"\\nas\u\latest.json", @"zips\p.zip"));
        // UNC paths count as local, and only https package URLs are allowed.
        Assert.True(UpdateRules.IsLocal(@"\\nas\u\latest.json"));
        Assert.False(UpdateRules.IsLocal("http://updates.test/latest.json"));
        Assert.True(UpdateRules.IsAllowedUrl("https://updates.test/p.zip"));
        Assert.False(UpdateRules.IsAllowedUrl("http://updates.test/p.zip"));

        var now = DateTimeOffset.UnixEpoch.AddDays(1);
        // A check is due when none has run or when at least an hour has passed, but not at 59
        // minutes.
        Assert.True(UpdateRules.IsCheckDue(null, now));
        Assert.False(UpdateRules.IsCheckDue(now.AddMinutes(-59), now));
        Assert.True(UpdateRules.IsCheckDue(now.AddHours(-1), now));
    }
}

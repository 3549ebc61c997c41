using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using CustomizationApp.Core.Storage;

namespace CustomizationApp.Core.Updates;

/// <summary>
/// The file latest.json of an update source: the version on offer, where its zip is, the zip's
/// SHA-256, release notes and the publisher's signature over those four fields.
/// </summary>
public sealed partial record UpdateManifest(string Version, string Url, string Sha256, string Notes, string Signature)
{
    [GeneratedRegex("^[0-9a-fA-F]{64}$")]
    private static partial Regex Hex64();

    /// <summary>The manifest, or null when the text is no manifest: bad JSON, a missing field, a version that is no version.</summary>
    public static UpdateManifest? Parse(string json)
    {
        UpdateManifest? m;
        try { m = JsonSerializer.Deserialize<UpdateManifest>(json, JsonStore.Options); }
        catch (JsonException) { return null; }
        // Notes may be left out; they are then signed as an empty line.
        return m is { Url.Length: > 0, Signature.Length: > 0 }
               && UpdateRules.ParseVersion(m.Version) is not null && Hex64().IsMatch(m.Sha256 ?? "")
            ? m with { Notes = m.Notes ?? "" }
            : null;
    }

    /// <summary>The exact text that is signed: the four fields on their own lines, the hash in lower case.</summary>
    public string SignedText() => string.Join('\n', "pchub-update-v1", Version, Url, Sha256.ToLowerInvariant(), Notes);
}

public static class UpdateSigner
{
    /// <summary>
    /// ECDSA P-256 with SHA-256 over <see cref="UpdateManifest.SignedText"/> in UTF-8; the signature
    /// is Base64 of the DER form that <c>openssl dgst -sha256 -sign</c> writes.
    /// </summary>
    public static bool Verify(UpdateManifest manifest, string publicKeyPem)
    {
        try
        {
            using var key = ECDsa.Create();
            key.ImportFromPem(publicKeyPem);
            return key.VerifyData(Encoding.UTF8.GetBytes(manifest.SignedText()), Convert.FromBase64String(manifest.Signature),
                HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        }
        catch (Exception e) when (e is FormatException or CryptographicException or ArgumentException)
        {
            return false;
        }
    }

    public static string FileSha256(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexStringLower(SHA256.HashData(stream));
    }
}

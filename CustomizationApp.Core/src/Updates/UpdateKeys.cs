namespace CustomizationApp.Core.Updates;

/// <summary>
/// Der öffentliche Veröffentlichungsschlüssel — im Produkt eingebrannt, um
/// Release-Artefakte in der Anwendung zu prüfen. Eigener kleiner Baustein,
/// ohne Netzwerkabhängigkeiten, damit Update-Prüfung und Bekanntmachung denselben
/// Schlüssel nutzen, ohne einander zu importieren.
/// </summary>
public static class UpdateKeys
{
    // RFC-5480-SubjectPublicKeyInfo, ECDSA P-256.
    public const string PublicKeyPem =
        "-----BEGIN PUBLIC KEY-----\n" +
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAETf7JzdKF0K5VKkiAqThgC/Psk9OC\n" +
        "zwwVAu+GmhAtiLxX9BrufMLrBFFSrjQYsNryxU+D0Kef1EUug7mSH9YOkw==\n" +
        "-----END PUBLIC KEY-----";
}

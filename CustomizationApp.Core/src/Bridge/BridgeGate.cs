namespace CustomizationApp.Core.Bridge;

/// Legt fest, was die WebView-Bruecke senden darf: nur im sichtbaren Modus und
/// nur nachdem das Frontend gemeldet hat, dass es eingerichtet ist.
public sealed class BridgeGate
{
    public volatile bool IsReady;    // Frontend hat "ready" gesendet
    public volatile bool IsVisible;  // Bruecken-Modus aktiv (sichtbar)

    /// Darf die Bruecke aktuell Laufzeit-Nachrichten senden?
    public bool ShouldSend() => IsReady && IsVisible;

    /// Liefert true genau dann, wenn der Modus gerade sichtbar wird und das Frontend bereits bereit ist.
    public bool SetVisible(bool visible)
    {
        // Only a change from hidden to visible while ready reports true; repeated calls return
        // false.
        var became = visible && !IsVisible && IsReady;
        IsVisible = visible;
        return became;
    }
}

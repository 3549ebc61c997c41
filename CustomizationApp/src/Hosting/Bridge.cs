using System;
using System.Windows.Threading;
using CustomizationApp.Core.Bridge;
using Microsoft.Web.WebView2.Core;

namespace CustomizationApp.Hosting;

/// <summary>
/// WebView2-brug: JSON-berichten in beide richtingen, alleen op de dispatcher-thread.
/// <see cref="BridgeGate"/> bepaalt of er verzonden wordt.
/// </summary>
public sealed class Bridge
{
    private readonly Dispatcher _dispatcher;
    private readonly FileLog _log;
    private readonly BridgeGate _gate;
    private CoreWebView2? _web;

    public Bridge(Dispatcher dispatcher, FileLog log)
    {
        _dispatcher = dispatcher;
        _log = log;
        _gate = new BridgeGate();
    }

    public event Action<BridgeEnvelope>? Received;
    public event Action? Ready;
    /// <summary>Het venster is weer zichtbaar geworden: beeldscherm verversen.</summary>
    public event Action? Resumed;

    public bool IsVisible
    {
        get => _gate.IsVisible;
        set
        {
            // SetVisible returns false when nothing needs refreshing; only a true result raises
            // Resumed, which makes the host resend its full state.
            if (!_gate.SetVisible(value))
            {
                return;
            }
            Resumed?.Invoke();
        }
    }

    /// <summary>Of verzenden zin heeft: zichtbaar en de pagina draait.</summary>
    public bool CanSend => _gate.ShouldSend();

    public void Attach(CoreWebView2 web)
    {
        _web = web;
        // A new navigation clears readiness, so Post sends nothing until the new page reports
        // "ready" again.
        web.NavigationStarting += (_, _) => _gate.IsReady = false;
        web.WebMessageReceived += (_, e) =>
        {
            var envelope = BridgeProtocol.TryParse(e.WebMessageAsJson);
            if (envelope is null)
            {
                _log.Error("Ongeldig bericht van de UI");
                return;
            }
            // "ready" is handled here and never reaches Received, so OnMessage never sees it.
            if (envelope.Type == "ready")
            {
                _gate.IsReady = true;
                Ready?.Invoke();
                return;
            }
            try
            {
                // Handlers run on the dispatcher thread; catching here keeps a failing handler
                // from breaking the WebView2 event.
                Received?.Invoke(envelope);
            }
            catch (Exception ex)
            {
                _log.Error($"Fout bij bericht '{envelope.Type}'", ex);
            }
        };
    }

    /// <summary>
    /// Verstuurt een bericht naar de UI; niets als verzenden geen zin heeft of er nog geen pagina is.
    /// </summary>
    public void Post(string type, object payload)
    {
        // Checked on the calling thread, often the loop thread, so messages are serialized and
        // dropped early without any dispatcher round trip.
        if (!_gate.ShouldSend() || _web is null)
            return;
        var json = BridgeProtocol.Serialize(type, payload);
        _dispatcher.BeginInvoke(() =>
        {
            try
            {
                // _web is checked again because the queued call runs later on the dispatcher.
                _web?.PostWebMessageAsJson(json);
            }
            catch (Exception ex)
            {
                _log.Error("PostWebMessage mislukt", ex);
            }
        });
    }
}

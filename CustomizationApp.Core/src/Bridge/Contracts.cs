using System.Text.Json;

namespace CustomizationApp.Core.Bridge;

/// <summary>Unkonvertierter Rohumschlag eines Host-Befehls.</summary>
public sealed record BridgeEnvelope(string Type, JsonElement Payload);

/// <summary>
/// JSON-IPC zwischen JS und .NET. Standard-IPC ist String-only; Umschlag
/// {type,payload} wird hier typsicher ver-/entpackt.
/// </summary>
public static class BridgeProtocol
{
    /// <summary>
    /// Copies the shared store options so the indent change stays local; messages go out on one
    /// line.
    /// </summary>
    private static readonly JsonSerializerOptions Compact =
        new(Storage.JsonStore.Options) { WriteIndented = false };

    public static JsonSerializerOptions Options => Compact;

    public static string Serialize(string type, object? payload)
        => JsonSerializer.Serialize(new { type, payload }, Compact);

    /// <summary>Parst einen JS-Befehl; null bei kaputtem Umschlag.</summary>
    public static BridgeEnvelope? TryParse(string json)
    {
        try
        {
            // Malformed JSON throws JsonException, which the catch below turns into null.
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("type", out var t)
                || t.ValueKind != JsonValueKind.String)
            {
                return null;
            }
            // The clone outlives the disposed document; without it the payload would point into
            // freed memory. A missing payload stays default, with ValueKind Undefined.
            var payload = root.TryGetProperty("payload", out var p)
                ? p.Clone()
                : default;
            // The type check above guarantees a string here, so the null-forgiving operator holds.
            return new BridgeEnvelope(t.GetString()!, payload);
        }
        catch (JsonException)
        {
            return null;   // immer zuverlaessiger UI-Zustand, nie Crash
        }
    }
}

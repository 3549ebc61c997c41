/*
 * Immutable record describing one audio device's identity, default flag, volume and mute state.
 */
namespace CustomizationApp.SystemSettings;

public sealed record AudioDevice(string Id, string Name, bool IsDefault, int Volume, bool Muted);

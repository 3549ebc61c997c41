/*
 * Declares the three Wi-Fi states: connected, disconnected or unavailable.
 */
namespace CustomizationApp.Core.Network;

public enum WifiState { Connected, Disconnected, Unavailable }

/*
 * Derives every app data location from one root folder, which by default is a CustomizationApp
 * folder under the user's roaming application data.
 */
namespace CustomizationApp.Core.Storage;

public sealed record AppPaths(string Root)
{
    public static AppPaths Default { get; } = new(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "CustomizationApp"));

    public string SettingsFile => Path.Combine(Root, "settings.json");

    public string NetworkUsageFile => Path.Combine(Root, "network-usage.json");

    public string LogsDir => Path.Combine(Root, "logs");

    public string SnapshotsDir => Path.Combine(Root, "snapshots");

    public string WebViewDataDir => Path.Combine(Root, "WebView2");

    /// <summary>
    /// Creates only the root, logs and snapshot folders; the WebView2 folder and the files are not
    /// created here.
    /// </summary>
    public void EnsureCreated()
    {
        Directory.CreateDirectory(Root);
        Directory.CreateDirectory(LogsDir);
        Directory.CreateDirectory(SnapshotsDir);
    }
}

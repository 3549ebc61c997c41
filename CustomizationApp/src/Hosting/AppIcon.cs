using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace CustomizationApp.Hosting;

/// <summary>
/// Het app-pictogram voor vensters en voor het systeemvak.
/// </summary>
public static class AppIcon
{
    private const int SM_CXSMICON = 49;

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int index);

    /// <summary>Pictogram voor WPF-vensters.</summary>
    public static ImageSource Source() => BitmapFrame.Create(Pack);

    /// <summary>Pictogram voor het systeemvak, op de kleine pictogramgrootte van het systeem.</summary>
    public static System.Drawing.Icon TrayIcon()
    {
        // Asks the system for its small-icon width, so the tray picture is picked at the current
        // DPI instead of being scaled down from a larger frame.
        var size = GetSystemMetrics(SM_CXSMICON);
        using var stream = Application.GetResourceStream(Pack).Stream;
        // Icon reads the frame it needs in the constructor, so the resource stream can be closed
        // as soon as this method returns.
        return new System.Drawing.Icon(stream, size, size);
    }

    private static readonly Uri Pack = new("pack://application:,,,/Assets/app.ico", UriKind.Absolute);
}

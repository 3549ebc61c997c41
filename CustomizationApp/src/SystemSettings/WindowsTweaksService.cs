using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace CustomizationApp.SystemSettings;

/// <summary>Game Mode (a per-user registry value) and mouse acceleration ("Enhance pointer precision").</summary>
public static class WindowsTweaksService
{
    private const string GameBarKey = @"Software\Microsoft\GameBar";
    private const uint SPI_GETMOUSE = 0x0003, SPI_SETMOUSE = 0x0004;
    private const uint SPIF_UPDATEINIFILE = 0x01, SPIF_SENDCHANGE = 0x02;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SystemParametersInfo(uint action, uint param, int[] values, uint winIni);

    /// <summary>Windows treats a missing value as on.</summary>
    public static bool GameMode
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(GameBarKey);
            return key?.GetValue("AutoGameModeEnabled") is not int v || v != 0;
        }
        set
        {
            using var key = Registry.CurrentUser.CreateSubKey(GameBarKey);
            key.SetValue("AutoGameModeEnabled", value ? 1 : 0, RegistryValueKind.DWord);
        }
    }

    /// <summary>
    /// The third mouse parameter is the acceleration; on uses Windows' default thresholds (6, 10).
    /// Setting it throws when Windows refuses.
    /// </summary>
    public static bool MouseAccel
    {
        get
        {
            var values = new int[3];
            if (!SystemParametersInfo(SPI_GETMOUSE, 0, values, 0)) throw new Win32Exception();
            return values[2] != 0;
        }
        set
        {
            int[] values = value ? [6, 10, 1] : [0, 0, 0];
            if (!SystemParametersInfo(SPI_SETMOUSE, 0, values, SPIF_UPDATEINIFILE | SPIF_SENDCHANGE))
                throw new Win32Exception();
        }
    }
}

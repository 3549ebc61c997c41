using System.Runtime.InteropServices;
using System.Windows.Interop;

namespace CustomizationApp.Diagnostics;

/// <summary>
/// Ctrl+Alt+M sets a marker while a diagnosis runs, also when a game has the focus. The hotkey
/// belongs to the thread that registers it, so this is made on the UI thread, on a message-only
/// window whose messages the WPF dispatcher pumps.
/// </summary>
public sealed class GlobalHotkey : IDisposable
{
    private const int WM_HOTKEY = 0x0312;
    private const uint MOD_ALT = 0x1, MOD_CONTROL = 0x2, MOD_NOREPEAT = 0x4000;
    private const uint VK_M = 0x4D;
    private const int Id = 0x4D48;
    private static readonly IntPtr HWND_MESSAGE = new(-3);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(IntPtr hwnd, int id, uint modifiers, uint vk);

    [DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(IntPtr hwnd, int id);

    private readonly HwndSource _window;
    private readonly Action _pressed;

    public GlobalHotkey(Action pressed)
    {
        _pressed = pressed;
        _window = new HwndSource(new HwndSourceParameters("PCHub hotkey") { ParentWindow = HWND_MESSAGE, WindowStyle = 0 });
        _window.AddHook(Hook);
        // False when another program already holds the combination.
        Ok = RegisterHotKey(_window.Handle, Id, MOD_CONTROL | MOD_ALT | MOD_NOREPEAT, VK_M);
    }

    public bool Ok { get; }

    private IntPtr Hook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == WM_HOTKEY && wParam.ToInt32() == Id)
        {
            handled = true;
            _pressed();
        }
        return IntPtr.Zero;
    }

    public void Dispose()
    {
        if (Ok) UnregisterHotKey(_window.Handle, Id);
        _window.RemoveHook(Hook);
        _window.Dispose();
    }
}

using System.Windows;
using System.Windows.Controls;
using CustomizationApp.Core.Localization;
using H.NotifyIcon;
using H.NotifyIcon.Core;

namespace CustomizationApp.Hosting;

// The one system-tray entry. Double-click or the menu's open item both call open(); the exit item
// calls exit().
public sealed class TrayIcon : IDisposable
{
    private readonly TaskbarIcon _icon;
    private readonly MenuItem _openItem;
    private readonly MenuItem _exitItem;

    public TrayIcon(Action open, Action exit)
    {
        ContextMenu menu = new();
        _openItem = new MenuItem();
        _openItem.Click += (_, _) => open();
        _exitItem = new MenuItem();
        _exitItem.Click += (_, _) => exit();
        // Labels are set before the items go into the menu so it never shows empty headers; call
        // Relabel again after a language change.
        Relabel();
        menu.Items.Add(_openItem);
        menu.Items.Add(new Separator());
        menu.Items.Add(_exitItem);

        _icon = new TaskbarIcon
        {
            ToolTipText = "PC Hub",
            ContextMenu = menu,
            Icon = AppIcon.TrayIcon(),
        };
        _icon.TrayMouseDoubleClick += (_, _) => open();
        // Without forcing creation the icon would only appear once first used, leaving the tool
        // invisible in the tray at startup.
        _icon.ForceCreate(false);  // show right away, not on first use
    }

    public void SetTooltip(string text) => _icon.ToolTipText = text;

    // Sets the menu texts in the current UI language.
    public void Relabel()
    {
        _openItem.Header = Texts.T("tray.open");
        _exitItem.Header = Texts.T("tray.exit");
    }

    public void ShowBalloon(string title, string text) =>
        _icon.ShowNotification(title, text, NotificationIcon.None);

    /// <summary>
    /// Disposing removes the icon from the tray; without it a stale icon can stay until the pointer
    /// passes over it.
    /// </summary>
    public void Dispose() => _icon.Dispose();
}

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;

namespace TaskRecorder.Views.LinuxCustom;

/// <summary>
/// The tray's menu (open, exit) in a small window at the tray icon; it hides when it loses focus.
/// </summary>
public class ContextMenuHostWindow : Window
{
    public ContextMenuHostWindow(PixelPoint position)
    {
        Position = position;
        WindowDecorations = WindowDecorations.None;
        ShowInTaskbar = false;
        Topmost = true;
        SizeToContent = SizeToContent.WidthAndHeight;
        var open = new MenuItem { Header = Shared.Properties.Resources.Tray_Open };
        open.Click += (_, _) => { Hide(); OpenMainWindowIfNeeded(); };
        var exit = new MenuItem { Header = Shared.Properties.Resources.Tray_Exit };
        exit.Click += (_, _) => (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Shutdown();
        Content = new Menu { ItemsPanel = new Avalonia.Controls.Templates.FuncTemplate<Panel?>(() => new StackPanel()), Items = { open, exit } };
        Deactivated += (_, _) => Hide();
    }

    /// <summary>
    /// Shows the main window when it is hidden or minimized, and brings it to the front.
    /// </summary>
    public void OpenMainWindowIfNeeded()
    {
        if ((Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow is not { } window)
            return;
        if (!window.IsVisible) window.Show();
        if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
        window.Activate();
    }
}

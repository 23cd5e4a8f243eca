/*
 * Shows the application icon in a 24×24 borderless, transparent, topmost window that is kept out
 * of the taskbar. A right click shows a separate context-menu host window, and a left click asks
 * that same host window to open the main window if needed. On the first open that yields a native
 * handle, the window sets its X11 WM_CLASS and then re-maps itself, staying invisible until the
 * re-map is done.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Platform;
using Avalonia.Threading;

using TaskRecorder.Core.Linux.Helpers;

namespace TaskRecorder.Views.LinuxCustom;

public class TrayFakeWindow : Window
{
    private bool _isClassSet = false;
    /// <summary>
    /// The same string is passed as both the instance and class parts of WM_CLASS.
    /// </summary>
    private string _className = "evvivio-task-recorder-tray-icon";
    private readonly ContextMenuHostWindow _contextMenuHostWindow;

    public TrayFakeWindow()
    {
        Width = 24;
        Height = 24;
        WindowDecorations = WindowDecorations.None;
        ShowInTaskbar = false;
        Background = Avalonia.Media.Brushes.Transparent;
        Topmost = true;
        Opacity = 0; // will be set to 1 after class name setup
        Content = new Image
        {
            Source = new Avalonia.Media.Imaging.Bitmap(
                AssetLoader.Open(new Uri("avares://evvivio-task-recorder/Resource/Icons/icon.ico")))
        };

        InitializeComponent();

        // The host window is placed using Position as read in the constructor, before this window
        // has been shown.
        _contextMenuHostWindow = new ContextMenuHostWindow(new PixelPoint(Position.X, Position.Y));
        _contextMenuHostWindow.ShowActivated = true;
        _contextMenuHostWindow.Opened += (s, e) => _contextMenuHostWindow.Activate();
    }

    private void OpenContextMenu()
        => _contextMenuHostWindow.Show();

    protected override void OnPointerPressed(Avalonia.Input.PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);

        var point = e.GetCurrentPoint(this);

        if (point.Properties.IsRightButtonPressed)
        {
            OpenContextMenu();
        }
        else if (point.Properties.IsLeftButtonPressed)
        {
            _contextMenuHostWindow.OpenMainWindowIfNeeded();
        }
    }

    protected override void OnOpened(EventArgs e)
    {
        // Later opens skip this block once the flag is set. If no handle is available, the flag
        // stays false and Opacity stays 0, so the next open tries again.
        if (!_isClassSet)
        {
            var platformHandle = this.TryGetPlatformHandle();

            if (platformHandle is not null)
            {
                X11Helper.SetWmClass(platformHandle.Handle, _className, _className);
                _isClassSet = true;

                // Re-map the window (hide + show) so the window manager picks up
                // the new WM_CLASS.
                // Opacity stays 0 until then to prevent any visual flash on screen.
                Dispatcher.UIThread.Post(() =>
                {
                    Hide();
                    Show();
                    Opacity = 1;
                }, DispatcherPriority.Input);
            }
        }

        base.OnOpened(e);
    }

    public void InitializeComponent(bool loadXaml = true, bool attachDevTools = true)
    {
        if (loadXaml)
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}

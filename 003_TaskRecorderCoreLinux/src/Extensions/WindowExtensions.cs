/*
 * Returns the scaling of the screen showing a window, falling back to the primary screen and then
 * to 1.0.
 */
using Avalonia.Controls;

namespace TaskRecorder.Core.Linux.Extensions;

public static class WindowExtensions
{
    public static double GetScreenScale(this WindowBase window)
        => window.GetCurrentOrPrimaryScreen()?.Scaling ?? 1.0;
    private static Avalonia.Platform.Screen? GetCurrentOrPrimaryScreen(this WindowBase window)
    {
        var currentScreen = window.Screens.ScreenFromWindow(window) ?? window.Screens.Primary;
        return currentScreen;
    }
}

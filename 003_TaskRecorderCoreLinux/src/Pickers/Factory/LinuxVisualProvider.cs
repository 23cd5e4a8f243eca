using System.Runtime.Versioning;
using Tmds.DBus.Protocol;
using TaskRecorder.Core.Linux.Helpers;
using TaskRecorder.Core.Linux.X11;
using TaskRecorder.Shared.Enums;
using TaskRecorder.Shared.Models.VisualElement;

namespace TaskRecorder.Core.Linux.Pickers.Factory;

/// <summary>
/// Lets the user pick a desktop element with the mouse and describes it by its AT-SPI XPath.
/// </summary>
[SupportedOSPlatform("linux")]
public class LinuxVisualProvider
{
    private const uint Button1Mask = 1 << 8;
    private const string RegistryRoot = "/org/a11y/atspi/accessible/root";

    /// <summary>
    /// Waits for the next left click and returns the element under it: its top-level window with
    /// RootOnly, else the deepest element there. Null when no accessible application owns the window.
    /// </summary>
    public async Task<VisualElementData?> SelectElementAsync(ElementSelectorOptions options, CancellationToken cancellationToken)
    {
        var window = await WaitForClickAsync(cancellationToken);
        var cursor = MouseHelper.GetCursorPositionInformation();
        if (cursor.Process is null)
            return null;
        var (x, y) = (cursor.PhysicalLocation.X, cursor.PhysicalLocation.Y);

        var address = await new BusDaemon(new SessionDbus(Connection.Session), "/org/a11y/bus").GetA11yAddressAsync();
        using var connection = new Connection(address);
        await connection.ConnectAsync();
        var daemon = new BusDaemon(new DBusWorkaround.DBusService(connection, "org.freedesktop.DBus"), "/org/freedesktop/DBus");
        var desktop = new AccessibilityBusConnection(connection, "org.a11y.atspi.Registry").CreateAccessible(RegistryRoot);

        foreach (var (service, path) in await desktop.GetChildrenAsync())
        {
            if (await daemon.GetConnectionUnixProcessIdAsync(service) != cursor.Process.Id)
                continue;
            var application = await LinuxApplication.CreateAsync((service, path), (uint)cursor.Process.Id, window, connection);
            if (application is null)
                return null;
            var bus = application.RootAccessible.Service;
            foreach (var (_, top) in await application.RootAccessible.GetChildrenAsync())
            {
                if (!(await new Component(bus, top).GetExtentsAsync()).Contains(x, y))
                    continue;
                var element = top;
                while (!options.HasFlag(ElementSelectorOptions.RootOnly))
                {
                    var (_, hit) = await new Component(bus, element).GetAccessibleAtPointAsync(x, y);
                    if (hit.ToString() is "/org/a11y/atspi/null" or "" || hit.ToString() == element.ToString())
                        break;
                    element = hit;
                }
                // The XPath's steps wait for their bus replies synchronously: on a thread of its own, as this continuation
                // runs on the thread that reads the connection's replies (waiting there, no reply was ever read).
                return new VisualElementData(await Task.Run(() => application.CreateUiElement(element).GetXPathToElement())) { CursorPositionInfo = cursor };
            }
            return null;
        }
        return null;
    }

    /// <summary>
    /// Polls the pointer until the left button goes down and up again; returns the top-level window
    /// under it.
    /// </summary>
    private static async Task<Window> WaitForClickAsync(CancellationToken cancellationToken)
    {
        using var display = XLib.XOpenDisplay(null);
        var root = XLib.XDefaultRootWindow(display);
        var pressed = false;
        while (true)
        {
            Window rootReturn = default, child = default;
            int rootX = 0, rootY = 0, winX = 0, winY = 0;
            uint mask = 0;
            XLib.XQueryPointer(display, root, ref rootReturn, ref child, ref rootX, ref rootY, ref winX, ref winY, ref mask);
            if ((mask & Button1Mask) != 0)
                pressed = true;
            else if (pressed)
                return child;
            await Task.Delay(20, cancellationToken);
        }
    }
}

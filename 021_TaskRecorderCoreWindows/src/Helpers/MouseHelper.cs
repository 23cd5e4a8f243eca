/*
 * Reads the physical cursor position and describes it for recording. GetCursorPositionInformation
 * converts that position into the coordinates of the monitor's real pixel mode, using
 * GetRealRectangle. It then adds the process that owns the window under the cursor and the title
 * of the foreground window. GetRealRectangle asks Win32 for the display's current mode, whose size
 * can differ from the Screen bounds that Windows Forms reports when display scaling is on.
 */
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using System.Windows.Forms;
using TaskRecorder.Core.Windows.Abstract.External;
using TaskRecorder.Core.Windows.Struct;
using TaskRecorder.Shared.Models;
using Screen = System.Windows.Forms.Screen;

namespace TaskRecorder.Core.Windows.Helpers;

[SupportedOSPlatform("windows")]
public static class MouseHelper
{
    public static CursorPositionInfo GetCursorPositionInformation()
    {
        User32.GetPhysicalCursorPos(out var physicalLocation);
        var point = new Point(physicalLocation.X, physicalLocation.Y);
        var primaryScreen = Screen.FromPoint(point);
        var primaryScreenRealRectangle = GetRealRectangle(primaryScreen);
        // Maps the offset inside the screen bounds onto the real pixel size, multiplying before
        // the integer division so precision is kept. Example: bounds width 1536, real width 1920
        // and X 768 at bounds X 0 give 768 * 1920 / 1536 = 960.
        var xRelative = (point.X - primaryScreen.Bounds.X) * primaryScreenRealRectangle.Width / primaryScreen.Bounds.Width;
        var yRelative = (point.Y - primaryScreen.Bounds.Y) * primaryScreenRealRectangle.Height /
                        primaryScreen.Bounds.Height;
        var relativeLocation = new Point(xRelative, yRelative);
        // Only the horizontal ratio is kept, rounded to two places, so 1920 / 1536 gives 1.25.
        var scalingFactorX = Math.Round(decimal.Divide(primaryScreenRealRectangle.Width, primaryScreen.Bounds.Width), 2);
        Process process = null;
        string activeWindow = null;
        // Failures in this block are swallowed, so Process and ActiveWindow keep null or whatever
        // was set before the failure. The window under the cursor and the foreground window can be
        // different windows.
        try
        {
            var hwnd = User32.WindowFromPoint(new TaskRecorder.Shared.Models.Struct.Point(point.X, point.Y));
            User32.GetWindowThreadProcessId(hwnd, out var processId);
            // A zero process id is not looked up, so Process stays null.
            if (processId != 0)
                process = Process.GetProcessById((int)processId);

            var activeWindowHandle = User32.GetForegroundWindow();
            var windowText = new StringBuilder(256);
            if (User32.GetWindowText(activeWindowHandle, windowText, windowText.Capacity) > 0)
                activeWindow = windowText.ToString();
        }
        catch
        {
        }

        return new CursorPositionInfo
        {
            PhysicalLocation = point,
            RelativeLocation = relativeLocation,
            ScalingFactor = scalingFactorX,
            Process = process,
            ActiveWindow = activeWindow
        };
    }

    public static Rectangle GetRealRectangle(Screen screen)
    {
        var dm = new DevMode
        {
            dmSize = (short)Marshal.SizeOf(typeof(DevMode))
        };

        // -1 asks for the display's current settings, which fill the position and pixel size read
        // below.
        User32.EnumDisplaySettings(screen.DeviceName, -1, ref dm);
        return new Rectangle(dm.dmPositionX,
            dm.dmPositionY,
            dm.dmPelsWidth,
            dm.dmPelsHeight);
    }

    public static Process GetProcessWindowByPosition(Point location)
    {
        User32.GetWindowThreadProcessId(User32.WindowFromPoint(new TaskRecorder.Shared.Models.Struct.Point(location.X, location.Y)),
            out var pid);

        return Process.GetProcessById((int)pid);
    }

    public static Point GetCursorPosition()
    {
        User32.GetPhysicalCursorPos(out var physicalLocation);
        return new Point(physicalLocation.X, physicalLocation.Y);
    }
}

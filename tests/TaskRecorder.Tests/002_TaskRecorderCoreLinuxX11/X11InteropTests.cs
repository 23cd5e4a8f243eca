using System.Runtime.InteropServices;
using TaskRecorder.Core.Linux.Helpers;
using TaskRecorder.Core.Linux.X11;
using TaskRecorder.Core.Linux.X11.SafeHandles;
using Xunit;

namespace TaskRecorder.Tests.TaskRecorderCoreLinuxX11;

public class X11InteropTests
{
    [DllImport("libX11.so.6")]
    private static extern int XWarpPointer(SafeDisplayHandle display, Window source, Window destination,
        int sourceX, int sourceY, uint sourceWidth, uint sourceHeight, int x, int y);

    [DllImport("libX11.so.6")]
    private static extern int XSync(SafeDisplayHandle display, bool discard);

    [X11Fact]
    public void PointerHelpersReportThePointerPosition()
    {
        // The connection stays open: an X server may reset, pointer included, when its last client leaves.
        using var display = XLib.XOpenDisplay(null);
        XWarpPointer(display, default, XLib.XDefaultRootWindow(display), 0, 0, 0, 0, 123, 45);
        // A window manager or toolkit creates _NET_WM_PID; MouseHelper looks it up without creating it.
        XLib.XInternAtom(display, "_NET_WM_PID", false);
        XSync(display, false);

        Assert.Equal((123, 45), X11Helper.GetCursorPos());
        var info = MouseHelper.GetCursorPositionInformation();
        Assert.Equal(new System.Drawing.Point(123, 45), info.PhysicalLocation);
    }

    [X11Fact]
    public void RootWindowHasNoPidOfItsOwnOnABareServer()
    {
        using var display = XLib.XOpenDisplay(null);

        Assert.False(display.IsInvalid);
        Assert.Equal(0u, XLib.XDefaultRootWindow(display).FindPidRecursively(display, 0, 2));
        Assert.Equal(0u, default(Window).FindPidRecursively(display, 0, 2));
    }
}

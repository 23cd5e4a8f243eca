using System.Runtime.InteropServices;
using System.Text;
using TaskRecorder.Core.Windows.Struct;
using Point = TaskRecorder.Shared.Models.Struct.Point;

namespace TaskRecorder.Core.Windows.Abstract.External;

/// <summary>
/// The user32 functions the helpers call.
/// </summary>
public static class User32
{
    [DllImport("user32.dll")]
    public static extern bool GetPhysicalCursorPos(out Point point);

    [DllImport("user32.dll")]
    public static extern IntPtr WindowFromPoint(Point point);

    [DllImport("user32.dll")]
    public static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);

    [DllImport("user32.dll")]
    public static extern IntPtr GetForegroundWindow();

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern int GetWindowText(IntPtr hWnd, StringBuilder text, int maxCount);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern bool EnumDisplaySettings(string deviceName, int modeNum, ref DevMode devMode);
}

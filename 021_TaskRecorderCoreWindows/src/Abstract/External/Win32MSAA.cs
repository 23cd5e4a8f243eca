using System.Runtime.InteropServices;
using System.Text;
using Accessibility;

namespace TaskRecorder.Core.Windows.Abstract.External;

/// <summary>
/// The oleacc and user32 calls behind MSAAElement and MSAAAutomation.
/// </summary>
public static class Win32MSAA
{
    public const string Unavailable = "unavailable";
    public const string Selected = "selected";
    public const string Invisible = "invisible";
    public const string Focusable = "focusable";

    /// <summary>
    /// Names of the MSAA state bits, lowest bit first.
    /// </summary>
    private static readonly string[] StateNames = ("unavailable,selected,focused,pressed,checked,mixed,read only,hot tracked,default," +
        "expanded,collapsed,busy,floating,marquee,animated,invisible,offscreen,sizeable,moveable,self voicing,focusable,selectable," +
        "linked,traversed,multiple selectable,extended selectable,alert low,alert medium,alert high,protected,has popup").Split(',');

    /// <summary>
    /// The names of the set state bits joined by commas, e.g. "focused,focusable". A simple child is
    /// asked through its parent. A failed query gives the empty string.
    /// </summary>
    public static string GetStateText(IAccessible accessible, IAccessible parent)
    {
        try
        {
            var state = Convert.ToInt64(uint.TryParse(accessible.ToString(), out _)
                ? parent?.get_accState(accessible)
                : accessible.get_accState(0));
            return string.Join(",", StateNames.Where((_, bit) => (state & (1L << bit)) != 0));
        }
        catch
        {
            return string.Empty;
        }
    }

    [DllImport("oleacc.dll")]
    public static extern int AccessibleObjectFromPoint(System.Drawing.Point point, [MarshalAs(UnmanagedType.Interface)] out IAccessible accessible, out object childId);

    [DllImport("oleacc.dll")]
    private static extern int AccessibleObjectFromWindow(IntPtr hWnd, uint objectId, ref Guid iid, [MarshalAs(UnmanagedType.Interface)] out object accessible);

    /// <summary>
    /// The window object (OBJID_WINDOW) of the handle, or null when there is none.
    /// </summary>
    public static IAccessible GetAccessibleObjectFromHandle(IntPtr hWnd)
    {
        var iid = typeof(IAccessible).GUID;
        AccessibleObjectFromWindow(hWnd, 0, ref iid, out var accessible);
        return accessible as IAccessible;
    }

    [DllImport("oleacc.dll")]
    public static extern int WindowFromAccessibleObject(IAccessible accessible, ref nint hWnd);

    [DllImport("oleacc.dll")]
    public static extern int AccessibleChildren(IAccessible container, int childStart, int childCount,
        [Out, MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.Struct)] object[] children, ref int obtained);

    [DllImport("user32.dll")]
    public static extern IntPtr GetDesktopWindow();

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern int GetClassName(nint hWnd, StringBuilder className, int maxCount);

    [DllImport("user32.dll")]
    public static extern uint GetWindowThreadProcessId(nint hWnd, out uint processId);

    [DllImport("user32.dll")]
    private static extern void mouse_event(uint flags, int dx, int dy, int data, IntPtr extraInfo);

    [DllImport("user32.dll")]
    private static extern bool GetScrollRange(nint hWnd, int bar, out int min, out int max);

    [DllImport("user32.dll")]
    private static extern int SetScrollPos(nint hWnd, int bar, int pos, bool redraw);

    [DllImport("user32.dll")]
    private static extern nint SendMessage(nint hWnd, uint msg, nint wParam, nint lParam);

    /// <summary>
    /// Presses and releases the left button where the cursor is (x and y name that place).
    /// </summary>
    public static void MouseLeftClick(int x, int y) => mouse_event(0x2 | 0x4, x, y, 0, IntPtr.Zero);

    public static void MouseRightClick(int x, int y) => mouse_event(0x8 | 0x10, x, y, 0, IntPtr.Zero);

    /// <summary>
    /// Moves the window's scroll bar to the percentage (0 to 100) of its range and tells the window,
    /// as a drag of the thumb would.
    /// </summary>
    public static void MouseScroll(double percentage, nint hWnd, bool horizontal)
    {
        var bar = horizontal ? 0 : 1;
        GetScrollRange(hWnd, bar, out var min, out var max);
        var pos = min + (int)((max - min) * percentage / 100);
        SetScrollPos(hWnd, bar, pos, true);
        SendMessage(hWnd, horizontal ? 0x114u : 0x115u, (pos << 16) | 4, 0);
    }
}

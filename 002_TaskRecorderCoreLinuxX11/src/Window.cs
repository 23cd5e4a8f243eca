using System.Runtime.InteropServices;
using TaskRecorder.Core.Linux.X11.SafeHandles;
using TaskRecorder.Shared.Enums.Linux;

namespace TaskRecorder.Core.Linux.X11;

/// <summary>
/// An X window id (XID, a C unsigned long); default is None.
/// </summary>
public readonly record struct Window(nint Value)
{
    /// <summary>
    /// The _NET_WM_PID of this window or, when it has none, of the first child that has one, looking
    /// down to maxDepth levels. 0 when none is found.
    /// </summary>
    public uint FindPidRecursively(SafeDisplayHandle display, int depth, int maxDepth)
    {
        if (Value == 0)
            return 0;
        var atom = XLib.XInternAtom(display, "_NET_WM_PID", true);
        Atom actualType = default;
        int actualFormat = 0;
        CULong count = default, bytesAfter = default;
        var property = IntPtr.Zero;
        if (atom != Atom.AnyPropertyType &&
            XLib.XGetWindowProperty(display, this, atom, new CLong(0), new CLong(1), false, Atom.AnyPropertyType,
                ref actualType, ref actualFormat, ref count, ref bytesAfter, ref property) == XStatus.Success &&
            property != IntPtr.Zero)
        {
            var pid = count.Value > 0 ? (uint)Marshal.ReadInt32(property) : 0;
            XLib.XFree(property);
            if (pid != 0)
                return pid;
        }

        if (depth >= maxDepth || XLib.XQueryTree(display, this, out _, out _, out var children, out var n) == XStatus.Success ||
            children == IntPtr.Zero)
            return 0;
        try
        {
            for (var i = 0; i < n; i++)
            {
                var pid = new Window(Marshal.ReadIntPtr(children, i * IntPtr.Size)).FindPidRecursively(display, depth + 1, maxDepth);
                if (pid != 0)
                    return pid;
            }
            return 0;
        }
        finally
        {
            XLib.XFree(children);
        }
    }
}

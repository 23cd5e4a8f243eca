using System.Runtime.InteropServices;
using TaskRecorder.Core.Linux.X11.SafeHandles;
using TaskRecorder.Shared.Enums.Linux;

namespace TaskRecorder.Core.Linux.X11;

/// <summary>
/// The libX11 calls the recorder makes. Calls returning XStatus report failure as Success (0).
/// </summary>
public static class XLib
{
    private const string Lib = "libX11.so.6";

    public static readonly CULong AllPlanes = new(nuint.MaxValue);

    [DllImport(Lib)]
    public static extern SafeDisplayHandle XOpenDisplay(string? displayName);

    [DllImport(Lib)]
    internal static extern int XCloseDisplay(IntPtr display);

    [DllImport(Lib)]
    public static extern Window XDefaultRootWindow(SafeDisplayHandle display);

    [DllImport(Lib)]
    public static extern XStatus XGetWindowAttributes(SafeDisplayHandle display, Window window, out XWindowAttributes attributes);

    [DllImport(Lib)]
    public static extern SafeImageHandle XGetImage(SafeDisplayHandle display, Window drawable, int x, int y,
        uint width, uint height, CULong planeMask, ImageFormat format);

    [DllImport(Lib)]
    internal static extern int XDestroyImage(IntPtr image);

    [DllImport(Lib)]
    public static extern CULong XGetPixel(SafeImageHandle image, int x, int y);

    [DllImport(Lib)]
    public static extern bool XQueryPointer(SafeDisplayHandle display, Window window, ref Window root, ref Window child,
        ref int rootX, ref int rootY, ref int windowX, ref int windowY, ref uint mask);

    [DllImport(Lib)]
    public static extern XStatus XQueryTree(SafeDisplayHandle display, Window window, out Window root, out Window parent,
        out IntPtr children, out uint count);

    [DllImport(Lib)]
    public static extern Atom XInternAtom(SafeDisplayHandle display, string atomName, bool onlyIfExists);

    [DllImport(Lib)]
    public static extern XStatus XGetWindowProperty(SafeDisplayHandle display, Window window, Atom property,
        CLong offset, CLong length, bool delete, Atom requestedType, ref Atom actualType, ref int actualFormat,
        ref CULong count, ref CULong bytesAfter, ref IntPtr property_return);

    [DllImport(Lib)]
    public static extern int XFree(IntPtr data);

    [DllImport(Lib)]
    public static extern int XFetchName(SafeDisplayHandle display, Window window, out IntPtr windowName);
}

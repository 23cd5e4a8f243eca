using System.Runtime.CompilerServices;
using Microsoft.Win32.SafeHandles;

namespace TaskRecorder.Core.Linux.X11.SafeHandles;

/// <summary>
/// An open display connection; disposing closes it.
/// </summary>
public sealed class SafeDisplayHandle() : SafeHandleZeroOrMinusOneIsInvalid(true)
{
    protected override bool ReleaseHandle() => XLib.XCloseDisplay(handle) == 0;
}

/// <summary>
/// An XImage that Xlib allocated; disposing destroys it.
/// </summary>
public sealed class SafeImageHandle() : SafeHandleZeroOrMinusOneIsInvalid(true)
{
    protected override bool ReleaseHandle() => XLib.XDestroyImage(handle) != 0;

    public unsafe ref T AsRef<T>() where T : unmanaged => ref Unsafe.AsRef<T>((void*)handle);
}

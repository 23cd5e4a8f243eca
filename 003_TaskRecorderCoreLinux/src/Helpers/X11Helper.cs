/*
 * Small direct libX11 bindings that work on raw IntPtr handles. Each public method opens its own
 * display connection, returns early if that fails, and closes the connection in finally.
 * SetWmClass sets a window's class hint, and GetCursorPos reads the pointer position relative to
 * the root window.
 */
using System;
using System.Runtime.InteropServices;

namespace TaskRecorder.Core.Linux.Helpers;

public static class X11Helper
{
    /// <summary>
    /// Laid out as two C string pointers; both strings are marshalled as ANSI for the call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct XClassHint
    {
        [MarshalAs(UnmanagedType.LPStr)]
        public string res_name;
        [MarshalAs(UnmanagedType.LPStr)]
        public string res_class;
    }
    
    [DllImport("libX11.so.6", EntryPoint = "XOpenDisplay")]
    private static extern IntPtr XOpenDisplay(string display);
    
    [DllImport("libX11.so.6", EntryPoint = "XCloseDisplay")]
    private static extern int XCloseDisplay(IntPtr display);
    
    [DllImport("libX11.so.6", EntryPoint = "XSetClassHint")]
    private static extern int XSetClassHint(IntPtr display, IntPtr window, ref XClassHint class_hints);
    
    [DllImport("libX11.so.6", EntryPoint = "XFlush")]
    private static extern int XFlush(IntPtr display);
    
    [DllImport("libX11.so.6", EntryPoint = "XQueryPointer")]
    private static extern bool XQueryPointer(IntPtr display, IntPtr window, out IntPtr root, out IntPtr child, out int root_x, out int root_y, out int win_x, out int win_y, out uint mask);

    [DllImport("libX11.so.6", EntryPoint = "XDefaultRootWindow")]
    private static extern IntPtr XDefaultRootWindow(IntPtr display);
    
    public static void SetWmClass(IntPtr windowHandle, string name, string className)
    {
        // A null display name opens the default display.
        var display = XOpenDisplay(null);
        if (display == IntPtr.Zero)
        {
            return;
        }
        
        try
        {
            var classHint = new XClassHint
            {
                res_name = name,
                res_class = className
            };
            
            XSetClassHint(display, windowHandle, ref classHint);
            // Flushes so the request is sent before the connection closes.
            XFlush(display);
        }
        finally
        {
            XCloseDisplay(display);
        }
    }

    public static (int X, int Y) GetCursorPos()
    {
        IntPtr display = XOpenDisplay(null);
        if (display == IntPtr.Zero)
        {
            return (0, 0);
        }

        try
        {
            IntPtr root = XDefaultRootWindow(display);
            // Only the root-relative coordinates are kept; the other outputs are discarded.
            XQueryPointer(display, root, out _, out _, out int root_x, out int root_y, out _, out _, out _);

            return (root_x, root_y);
        }
        catch
        {
            // Any exception from the calls yields (0, 0), the same value as a failed connection.
            return (0, 0);
        }
        finally
        {
            XCloseDisplay(display);
        }
    }
}

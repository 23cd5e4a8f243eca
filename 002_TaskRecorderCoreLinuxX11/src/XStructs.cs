using System.Runtime.InteropServices;

namespace TaskRecorder.Core.Linux.X11;

/// <summary>
/// Xlib's XWindowAttributes, field for field.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct XWindowAttributes
{
    public int x, y, width, height, border_width, depth;
    public IntPtr visual;
    public Window root;
    public int @class, bit_gravity, win_gravity, backing_store;
    public CULong backing_planes, backing_pixel;
    public int save_under;
    public Colormap colormap;
    public int map_installed, map_state;
    public CLong all_event_masks, your_event_mask, do_not_propagate_mask;
    public int override_redirect;
    public IntPtr screen;
}

/// <summary>
/// Xlib's XImage up to its function table.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct XImage
{
    public int width, height, xoffset, format;
    public IntPtr data;
    public int byte_order, bitmap_unit, bitmap_bit_order, bitmap_pad, depth, bytes_per_line, bits_per_pixel;
    public CULong red_mask, green_mask, blue_mask;
    public IntPtr obdata;
    public IntPtr create_image, destroy_image, get_pixel, put_pixel, sub_image, add_pixel;
}

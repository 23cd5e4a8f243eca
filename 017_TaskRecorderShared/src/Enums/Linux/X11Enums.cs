namespace TaskRecorder.Shared.Enums.Linux;

/// <summary>
/// Xlib image formats (X.h).
/// </summary>
public enum ImageFormat
{
    XYBitmap = 0,
    XYPixmap = 1,
    ZPixmap = 2
}

/// <summary>
/// Xlib status: Success is 0; calls that return a Status report failure as 0.
/// </summary>
public enum XStatus
{
    Success = 0
}

/// <summary>
/// Predefined X atoms (X.h); AnyPropertyType is 0.
/// </summary>
public enum Atom : ulong
{
    AnyPropertyType = 0
}

public enum ToolkitType
{
    Unknown,
    Gtk3,
    Gtk4,
    Qt
}

/*
 * Reads the X11 root window for screen bounds and screenshots, opening a new display connection on
 * each call and disposing it before returning. GetScreenshot clamps the requested region to the
 * root window, grabs it with XGetImage, converts it to an RGB24 image and returns it as PNG bytes.
 * SaveScreenshot writes a full-screen capture to the logs folder under a GUID file name.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.Versioning;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using TaskRecorder.Core.Linux.X11;
using TaskRecorder.Core.Linux.Extensions;
using TaskRecorder.Shared.Constants;
using TaskRecorder.Shared.Models;
using TaskRecorder.Shared.Services.VirtualScreenService;
using Rectangle = System.Drawing.Rectangle;

namespace TaskRecorder.Core.Linux.Services.VirtualScreenService;

[SupportedOSPlatform("linux")]
public class X11VirtualScreen : IVirtualScreen
{
    /// <summary>
    /// A null display name makes XOpenDisplay use the DISPLAY environment variable.
    /// </summary>
    private const string? DefaultDisplayName = null;
    public Rectangle GetBounds()
    {
        using var display = XLib.XOpenDisplay(DefaultDisplayName);
        var rootWindow = XLib.XDefaultRootWindow(display);
        XLib.XGetWindowAttributes(display, rootWindow, out var attributes);
        return new Rectangle(attributes.x, attributes.y, attributes.width, attributes.height);
    }
    
    public Picture? GetScreenshot(Rectangle? region = null)
    {
        using var display = XLib.XOpenDisplay(DefaultDisplayName);
        var rootWindow = XLib.XDefaultRootWindow(display);

        XLib.XGetWindowAttributes(display, rootWindow, out var attributes);

        // With no region given, the whole root window is captured.
        var targetRegion = region ?? new Rectangle(0, 0, attributes.width, attributes.height);
        var clampedRegion = CalculateClampedRegion(targetRegion, attributes);

        using var ximage = XLib.XGetImage(display, rootWindow, clampedRegion.X, clampedRegion.Y, (uint)clampedRegion.Width, (uint)clampedRegion.Height, XLib.AllPlanes, Shared.Enums.Linux.ImageFormat.ZPixmap);
        // If XGetImage returns an invalid image handle, the method returns null instead of a
        // picture.
        if (ximage.IsInvalid)
            return null;
        using var imgStream = new MemoryStream();
        using (var img = ximage.ToRgb24Image())
            img.SaveAsPng(imgStream);
        return new Picture(imgStream.ToArray());
    }

    private Rectangle CalculateClampedRegion(Rectangle targetRegion, XWindowAttributes windowAttributes)
    {
        // The origin is clamped first, and the size is then limited to the space left. On a
        // 1920x1080 root, region (1800, -50, 300, 200) becomes (1800, 0, 120, 200); the height is
        // not reduced for the shifted Y.
        var newX = Math.Clamp(targetRegion.X, 0, windowAttributes.width);
        var newY = Math.Clamp(targetRegion.Y, 0, windowAttributes.height);
        var width = Math.Clamp(targetRegion.Width, 0, windowAttributes.width - newX);
        var height = Math.Clamp(targetRegion.Height, 0, windowAttributes.height - newY);
        return new Rectangle(newX, newY, width, height);
    }

    public Guid SaveScreenshot()
    {
        var guid = Guid.NewGuid();
        var fileName = $"{guid}.png";
        var outputFileName = Path.Combine(TaskRecorderPaths.Logs, fileName);

        var screenshot = GetScreenshot();
        // When capture fails nothing is written, but the GUID is still returned.
        screenshot?.Save(outputFileName);

        return guid;
    }
}

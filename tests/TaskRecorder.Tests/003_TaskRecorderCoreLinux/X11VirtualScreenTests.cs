using System.Buffers.Binary;
using System.Drawing;
using TaskRecorder.Core.Linux.Services.VirtualScreenService;
using TaskRecorder.Tests.TaskRecorderCoreLinuxX11;
using Xunit;

namespace TaskRecorder.Tests.TaskRecorderCoreLinux;

public class X11VirtualScreenTests
{
    private static Size PngSize(byte[] png) =>
        new(BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16)), BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20)));

    private static byte[] Png(X11VirtualScreen screen, Rectangle? region = null)
    {
        using var picture = screen.GetScreenshot(region)!;
        return picture.RawImageData!.Value.ToArray();
    }

    [X11Fact]
    public void ScreenshotHasTheScreenSize()
    {
        var screen = new X11VirtualScreen();
        var bounds = screen.GetBounds();
        if (X11Display.Started)
            Assert.Equal(new Rectangle(0, 0, X11Display.Width, X11Display.Height), bounds);

        var png = Png(screen);

        Assert.Equal("\u0089PNG", System.Text.Encoding.Latin1.GetString(png, 0, 4));
        Assert.Equal(bounds.Size, PngSize(png));
    }

    [X11Fact]
    public void RegionIsClampedToTheScreen()
    {
        var screen = new X11VirtualScreen();
        var bounds = screen.GetBounds();

        var png = Png(screen, new Rectangle(bounds.Width - 20, -50, 300, 80));

        Assert.Equal(new Size(20, 80), PngSize(png));
    }
}

/*
 * Copies a 24-bit X11 image into an ImageSharp Rgb24 image, reading each pixel through XGetPixel
 * and splitting it with the image's channel masks. If anything fails during the copy, the new
 * image is disposed and the exception rethrown, so the caller only owns an image on success.
 */
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using System;
using System.Runtime.Versioning;
using TaskRecorder.Core.Linux.X11;
using TaskRecorder.Core.Linux.X11.SafeHandles;

namespace TaskRecorder.Core.Linux.Extensions;

internal static partial class XImageExtensions
{
    [SupportedOSPlatform("linux")]
    internal static unsafe Image<Rgb24> ToRgb24Image(this SafeImageHandle imageHandle)
    {
        ref var imageWrapper = ref imageHandle.AsRef<XImage>();
        // sizeof(Rgb24) is 3, so only depth 24 passes this check.
        if (imageWrapper.depth != sizeof(Rgb24) * 8)
            throw new ArgumentException("XImage instance cannot be converted to RGB.");

        var image = new Image<Rgb24>(imageWrapper.width, imageWrapper.height);
        var blueMask = imageWrapper.blue_mask.Value;
        var greenMask = imageWrapper.green_mask.Value;
        var redMask = imageWrapper.red_mask.Value;
        try
        {
            image.ProcessPixelRows(accessor =>
            {
                for (var yIndex = 0; yIndex < accessor.Height; yIndex++)
                {
                    var pixelRow = accessor.GetRowSpan(yIndex);
                    for (var xIndex = 0; xIndex < pixelRow.Length; xIndex++)
                    {
                        var pixel = XLib.XGetPixel(imageHandle, xIndex, yIndex);
                        ref var rgb = ref pixelRow[xIndex];
                        // The shifts are fixed, so the channels must sit in the low, middle and
                        // high bytes. With masks 0xFF0000, 0xFF00 and 0xFF, pixel 0x123456 gives R
                        // 0x12, G 0x34 and B 0x56.
                        rgb.B = (byte)(pixel.Value & blueMask);
                        rgb.G = (byte)((pixel.Value & greenMask) >> 8);
                        rgb.R = (byte)((pixel.Value & redMask) >> 16);
                    }
                }
            });
            return image;
        }
        catch
        {
            image.Dispose();
            throw;
        }
    }
}

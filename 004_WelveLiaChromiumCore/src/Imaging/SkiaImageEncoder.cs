using WelveLia.ChromiumCore.Models;
using SkiaSharp;

namespace WelveLia.ChromiumCore.Imaging;

internal static class SkiaImageEncoder
{
    /// <summary>
    /// Sub filter with zlib level 1 gives faster encoding at the cost of larger files.
    /// </summary>
    private static readonly SKPngEncoderOptions PngEncoderOptions = new(SKPngEncoderFilterFlags.Sub, 1);

    // PNG pHYs chunk stores pixels-per-meter; JPEG JFIF uses pixels-per-inch.
    private const double PixelsPerMeterPerDpi = 39.37007874015748;

    /// <summary>Encodes an SKBitmap to PNG or JPEG with the given DPI embedded in the file.</summary>
    public static byte[] Encode(SKBitmap bitmap, ExportFormat format, double dpi)
    {
        if (format == ExportFormat.JPG)
        {
            using var stream = new MemoryStream();
            bitmap.Encode(stream, SKEncodedImageFormat.Jpeg, 100);
            return PatchJpegDensity(stream.ToArray(), dpi);
        }

        using var pixmap = bitmap.PeekPixels();
        using var data   = pixmap.Encode(PngEncoderOptions);
        return InsertPngPhysChunk(data.ToArray(), dpi);
    }

    // Replaces the JFIF APP0 density fields (density unit + X/Y density) with the target dpi.
    // The default JFIF header written by SkiaSharp uses density unit 0 (aspect ratio only).
    private static byte[] PatchJpegDensity(byte[] jpeg, double dpi)
    {
        // Patched only when the file starts with SOI followed by an APP0 segment tagged "JFIF\0".
        // Any other layout is returned unchanged. Byte 13 holds the unit, 14-15 the X density and
        // 16-17 the Y density.
        if (jpeg.Length > 17
            && jpeg[0] == 0xFF && jpeg[1] == 0xD8 && jpeg[2] == 0xFF && jpeg[3] == 0xE0
            && jpeg[6] == 0x4A && jpeg[7] == 0x46 && jpeg[8] == 0x49 && jpeg[9] == 0x46 && jpeg[10] == 0x00)
        {
            // The density fields are 16-bit, so 300.4 dpi is written as 300 and the value is
            // clamped to 1..65535.
            var d = Math.Clamp((int)Math.Round(dpi), 1, 65535);
            // Unit 1 means dots per inch.
            jpeg[13] = 1;
            WriteBigEndianUInt16(jpeg, 14, d);
            WriteBigEndianUInt16(jpeg, 16, d);
        }

        return jpeg;
    }

    // Inserts a pHYs chunk immediately after IHDR (before IDAT), or replaces an existing one.
    // PNG structure: 8-byte signature | IHDR chunk (always first after signature).
    // Each chunk: 4-byte data length | 4-byte type | data | 4-byte CRC32.
    private static byte[] InsertPngPhysChunk(byte[] png, double dpi)
    {
        // Example: 300 dpi × 39.37 ≈ 11811 pixels per metre.
        var ppm = (int)Math.Clamp(Math.Round(dpi * PixelsPerMeterPerDpi), 1, 65535);
        var chunk = new byte[21]; // 4 length + 4 type + 9 data + 4 CRC

        // Length = 9 (two 4-byte uint32 + 1 unit byte)
        WriteBigEndian(chunk, 0, 9);
        // Type: "pHYs"
        chunk[4] = 0x70; chunk[5] = 0x48; chunk[6] = 0x59; chunk[7] = 0x73;
        // Pixels per unit X (big-endian uint32)
        WriteBigEndian(chunk, 8, ppm);
        // Pixels per unit Y
        WriteBigEndian(chunk, 12, ppm);
        // Unit byte: 2 = metre
        chunk[16] = 0x02;
        // CRC over the type (4 bytes) + data (9 bytes)
        var crc = ComputeCrc32(chunk.AsSpan(4, 13));
        WriteBigEndian(chunk, 17, (int)crc);

        if (png.Length < 21)
        {
            return png; // not a valid PNG, can't safely patch
        }

        // IHDR chunk length is at offset 8 (after the 8-byte PNG signature)
        var ihdrLength = ReadBigEndian(png, 8);
        // With the standard 13-byte IHDR, this is offset 33.
        var insertAt = 8 + 4 + 4 + ihdrLength + 4; // signature + chunk header + data + CRC

        // Walk the chunks after IHDR looking for an existing pHYs
        var offset = insertAt;
        while (offset + 12 <= png.Length)
        {
            var chunkLength = ReadBigEndian(png, offset);
            // A negative or overrunning length ends the scan, and a new chunk is inserted instead.
            if (chunkLength < 0 || offset + 12 + chunkLength > png.Length)
                break;

            if (System.Text.Encoding.ASCII.GetString(png, offset + 4, 4) == "pHYs")
            {
                // A pHYs chunk always has 9 data bytes, so the 21-byte replacement overwrites it
                // exactly in place.
                chunk.CopyTo(png.AsSpan(offset));
                return png;
            }

            offset += 12 + chunkLength;
        }

        // Not present -- insert immediately after IHDR, before IDAT
        var result = new byte[png.Length + chunk.Length];
        Array.Copy(png, 0, result, 0, insertAt);
        chunk.CopyTo(result.AsSpan(insertAt));
        Array.Copy(png, insertAt, result, insertAt + chunk.Length, png.Length - insertAt);
        return result;
    }

    private static void WriteBigEndian(byte[] buffer, int offset, int value)
    {
        buffer[offset]     = (byte)(value >> 24);
        buffer[offset + 1] = (byte)(value >> 16);
        buffer[offset + 2] = (byte)(value >> 8);
        buffer[offset + 3] = (byte)value;
    }

    private static void WriteBigEndianUInt16(byte[] buffer, int offset, int value)
    {
        buffer[offset]     = (byte)(value >> 8);
        buffer[offset + 1] = (byte)value;
    }

    private static int ReadBigEndian(byte[] buffer, int offset)
        => (buffer[offset] << 24) | (buffer[offset + 1] << 16) | (buffer[offset + 2] << 8) | buffer[offset + 3];

    // Standard CRC-32 (polynomial 0xEDB88320, reflected) used for PNG chunk integrity.
    private static readonly uint[] CrcTable = BuildCrcTable();

    private static uint[] BuildCrcTable()
    {
        var table = new uint[256];
        for (var i = 0; i < 256; i++)
        {
            var c = (uint)i;
            for (var j = 0; j < 8; j++)
                c = (c & 1u) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
            table[i] = c;
        }

        return table;
    }

    private static uint ComputeCrc32(ReadOnlySpan<byte> data)
    {
        var crc = 0xFFFFFFFFu;
        foreach (var b in data)
            crc = CrcTable[(int)(crc ^ b) & 0xFF] ^ (crc >> 8);
        return crc ^ 0xFFFFFFFFu;
    }
}

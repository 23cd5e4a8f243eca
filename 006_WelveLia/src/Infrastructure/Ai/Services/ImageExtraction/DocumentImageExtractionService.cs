/*
 * Pulls raster images out of a document's bytes and returns them as size-checked, PNG-encoded
 * DiagramImage records. ExtractCoreAsync runs CollectRawCandidates on the thread pool, which
 * chooses by extension between PdfPig page images, zip media entries, the whole file as one raster
 * image, or signature carving. It then sends each still-encoded payload through TryPrepare to
 * decode, filter by long side and downscale. The two public entry points differ only in the
 * sourceContent flag: the embed path silently drops small or undecodable candidates, while the
 * source path keeps every decodable one and throws on the first failure. Instance state is just
 * the two pixel limits and an optional logger.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using SkiaSharp;
using UglyToad.PdfPig;

namespace WelveLia.Infrastructure.Ai.Services.ImageExtraction
{
    /// <summary>
    /// Extracts diagram-candidate images (flowcharts, schemes) from a source document so they can
    /// be shown to the LLM alongside the textual description.
    ///
    /// Extraction pipeline per document type:
    /// - <c>.pdf</c> — native <c>Page.GetImages()</c> via PdfPig;
    /// - <c>.docx/.pptx/.xlsx/.odt</c> and the other OOXML/ODF containers — enumerate the internal
    ///   zip parts (<c>word/media/*</c>, <c>ppt/media/*</c>, <c>xl/media/*</c>, ...) directly;
    /// - everything else (and binary blobs whose container is not understood) — signature carving
    ///   for embedded PNG/JPEG streams found by scanning the raw bytes.
    ///
    /// SkiaSharp provides the decode / size-filter / downscale / PNG-normalise step.
    /// </summary>
    public sealed class DocumentImageExtractionService : IDocumentImageExtractor
    {
        // PNG file signature: 89 50 4E 47 0D 0A 1A 0A
        private static readonly byte[] PngSignature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };

        // PNG end-of-file chunk marker: "IEND" — search for it to find the end of the last chunk.
        private static readonly byte[] PngIendChunk = { 0x49, 0x45, 0x4E, 0x44 };

        // JPEG SOI marker (start of image): FF D8 FF
        private static readonly byte[] JpegSignature = { 0xFF, 0xD8, 0xFF };

        // JPEG EOI marker (end of image): FF D9
        private static readonly byte[] JpegEndMarker = { 0xFF, 0xD9 };

        // Known raster image extensions that can be passed through to the extraction pipeline as-is.
        private static readonly HashSet<string> RasterImageExtensions = new(StringComparer.OrdinalIgnoreCase)
        {
            ".png", ".jpg", ".jpeg", ".bmp", ".webp", ".gif"
        };

        // Known OOXML/ODF zip container extensions. Media parts are enumerated via zip internals.
        private static readonly HashSet<string> ZipContainerExtensions = new(StringComparer.OrdinalIgnoreCase)
        {
            ".docx", ".docm", ".dotx",
            ".pptx", ".pptm", ".potx",
            ".xlsx", ".xlsm",
            ".odt", ".ods", ".odp"
        };

        // Smaller images (icons, bullets, logos) are skipped on the embed path - they can never be
        // a diagram worth showing, and the multimodal budget is not spent on noise.
        private readonly int _minLongSidePx;

        // Images larger than this on the long side are downscaled before being kept, so a single
        // very high-DPI scan cannot blow up a prompt.
        private readonly int _maxLongSidePx;

        // Upscaling a very small (but above the minimum) image would only inflate the
        // base64 payload without adding information, so large images are downscaled and
        // small ones are left at their original size.

        private readonly ILogger<DocumentImageExtractionService>? _logger;

        /// <summary>
        /// Creates the service. No DI dependency beyond the optional logger, so the service can be
        /// constructed in unit tests without mocking the DI container.
        /// </summary>
        /// <param name="minLongSidePx">Images with a longer side smaller than this (px) are skipped.</param>
        /// <param name="maxLongSidePx">Images with a longer side larger than this (px) are downscaled.</param>
        public DocumentImageExtractionService(
            ILogger<DocumentImageExtractionService>? logger = null,
            int minLongSidePx = 500,
            int maxLongSidePx = 8000)
        {
            // Limits are stored as given, so with the defaults a kept image has a long side of at
            // least 500 px and is scaled down only above 8000 px.
            _logger = logger;
            _minLongSidePx = minLongSidePx;
            _maxLongSidePx = maxLongSidePx;
        }

        /// <inheritdoc />
        public Task<IReadOnlyList<DiagramImage>> ExtractAsync(
            byte[] fileBytes, string fileName, CancellationToken ct = default)
            => ExtractCoreAsync(fileBytes, fileName, sourceContent: false, ct);

        /// <inheritdoc />
        public Task<IReadOnlyList<DiagramImage>> ExtractSourceAsync(
            byte[] fileBytes, string fileName, CancellationToken ct = default)
            => ExtractCoreAsync(fileBytes, fileName, sourceContent: true, ct);

        private async Task<IReadOnlyList<DiagramImage>> ExtractCoreAsync(
            byte[] fileBytes, string fileName, bool sourceContent, CancellationToken ct)
        {
            // Null or empty input returns an empty list before any thread-pool work, for both
            // entry points, so the source path does not throw here.
            if (fileBytes is null || fileBytes.Length == 0)
            {
                return Array.Empty<DiagramImage>();
            }

            // A null file name becomes an empty extension, which matches no known type and sends
            // the bytes down the try-zip-then-carve path.
            var extension = Path.GetExtension(fileName ?? string.Empty);

            // Decoding + carving is CPU-bound - keep it off the caller's context.
            var rawCandidates = await Task.Run(
                () => CollectRawCandidates(fileBytes, extension, ct),
                ct);

            var images = new List<DiagramImage>();
            // Ordinal counts only kept images, so ordinals stay contiguous from 0 even when
            // candidates are skipped, while Source still tells which raw candidate each came from.
            var ordinal = 0;
            // Candidate order is preserved, so Ordinal follows the order each collector produces:
            // page order for PDF, sorted entry path for zips, byte offset for carving.
            foreach (var (bytes, source) in rawCandidates)
            {
                ct.ThrowIfCancellationRequested();
                // Source attach keeps every decodable image (filter 0) and fails loud when the
                // uploaded source itself is unreadable; the embed path filters icons/logos.
                var image = TryPrepare(bytes, ordinal, source, sourceContent ? 0 : _minLongSidePx);
                // With a filter of 0 the size test in TryPrepare can never reject, so null here
                // means decoding failed or reported a zero size, and the whole source extraction
                // aborts at the first such candidate.
                if (sourceContent && image is null)
                {
                    throw new InvalidOperationException(
                        $"Не удалось прочитать изображение источника {source}.");
                }
                if (image is null)
                {
                    continue;
                }

                images.Add(image);
                ordinal++;
            }

            // RawCount minus Count is the number of candidates dropped on the embed path as too
            // small or undecodable.
            _logger?.LogInformation(
                "Extracted {Count} diagram-candidate image(s) from {FileName} ({RawCount} raw candidates)",
                images.Count, fileName, rawCandidates.Count);

            return images;
        }

        /// <summary>
        /// Collects byte payloads (still encoded) from the source file, in document order.
        /// </summary>
        private List<(byte[] Bytes, string Source)> CollectRawCandidates(
            byte[] fileBytes, string extension, CancellationToken ct)
        {
            // Dispatch is by extension alone, checked in this order; the bytes are not sniffed, so
            // a PDF named .bin goes through zip reading and carving instead of PdfPig.
            if (extension.Equals(".pdf", StringComparison.OrdinalIgnoreCase))
            {
                return ExtractFromPdf(fileBytes, ct);
            }

            if (RasterImageExtensions.Contains(extension))
            {
                // A standalone raster file is passed through as its single candidate; since the
                // extension keeps its letter case, photo.JPG gets the source tag image:JPG.
                return new List<(byte[] Bytes, string Source)>
                {
                    (fileBytes, $"image:{extension.TrimStart('.')}")
                };
            }

            // .zip containers, OOXML/ODF containers, and unknown / mislabelled / binary blobs
            if (ZipContainerExtensions.Contains(extension))
            {
                // Known container - enumerate properly. If it turns out not to be a zip at all
                // (corrupt / mislabelled file), fall through to carving.
                var enumerated = TryExtractFromZip(fileBytes);
                // Null means the bytes could not be read as a zip; an empty list from a readable
                // zip with no media is returned as is and does not trigger carving.
                return enumerated ?? CarveBySignatures(fileBytes);
            }

            // Unknown extension or generic binary blob: try zip enumeration first (a .zip is the
            // common case - DOCX/PPTX/XLSX are all zips), then carve by signature.
            var fromZip = TryExtractFromZip(fileBytes);
            return fromZip ?? CarveBySignatures(fileBytes);
        }

        /// <summary>
        /// Tries to read media parts out of a zip container. Returns <c>null</c> when the bytes
        /// are not a readable zip archive (so the caller can fall back to signature carving).
        /// </summary>
        private List<(byte[] Bytes, string Source)>? TryExtractFromZip(byte[] fileBytes)
        {
            try
            {
                using var memory = new MemoryStream(fileBytes, writable: false);
                // ZipArchive reads the central directory when it is constructed and throws
                // InvalidDataException for bytes that are not a zip, which the first catch turns
                // into null.
                using var archive = new ZipArchive(memory, ZipArchiveMode.Read);

                var results = new List<(byte[] Bytes, string Source)>();
                foreach (var entry in archive.Entries)
                {
                    // Normalise path separators - some zip writers emit backslashes, which
                    // would defeat the "media/" prefix check below.
                    var entryPath = entry.FullName.Replace('\\', '/');

                    // OOXML/ODF containers keep media under a dedicated "media"/"Pictures"
                    // folder. Logos, backgrounds and bullet icons live there too; those are
                    // filtered later by the minimum long side.
                    var isMediaEntry = entryPath.StartsWith("media/", StringComparison.OrdinalIgnoreCase)
                                       || entryPath.Contains("/media/", StringComparison.OrdinalIgnoreCase)
                                       || entryPath.StartsWith("word/media/", StringComparison.OrdinalIgnoreCase)
                                       || entryPath.StartsWith("ppt/media/", StringComparison.OrdinalIgnoreCase)
                                       || entryPath.StartsWith("xl/media/", StringComparison.OrdinalIgnoreCase)
                                       || entryPath.StartsWith("Pictures/", StringComparison.OrdinalIgnoreCase);

                    // The prefixes overlap: any path containing /media/ already covers
                    // word/media/, ppt/media/ and xl/media/, so a new folder name only needs
                    // adding if it matches none of these.
                    if (!isMediaEntry)
                    {
                        continue;
                    }

                    var entryExtension = Path.GetExtension(entryPath);
                    // Matching uses only the entry's extension, so a media entry named .png that
                    // holds other data still becomes a candidate and is dropped later by
                    // TryPrepare.
                    if (!RasterImageExtensions.Contains(entryExtension))
                    {
                        continue; // Vector formats (EMF/WMF) and directory entries are skipped.
                    }

                    using var stream = entry.Open();
                    using var buffer = new MemoryStream();
                    stream.CopyTo(buffer);
                    results.Add((buffer.ToArray(), $"zip:{entryPath}"));
                }

                // Deterministic order: by entry path (media1.png before media2.png).
                return results.OrderBy(item => item.Source, StringComparer.OrdinalIgnoreCase).ToList();
            }
            catch (InvalidDataException)
            {
                return null; // Not a zip container after all => caller falls back to carving.
            }
            catch (Exception ex)
            {
                // Errors other than InvalidDataException are logged as a warning but handled the
                // same way: entries already collected are discarded and null sends the caller to
                // carving.
                _logger?.LogWarning(ex, "Failed to read images from zip container");
                return null;
            }
        }

        /// <summary>
        /// Extracts embedded images from a native PDF via PdfPig.
        /// </summary>
        private List<(byte[] Bytes, string Source)> ExtractFromPdf(byte[] fileBytes, CancellationToken ct)
        {
            // The list is created outside the try, so images read before a failure later in the
            // document are still returned.
            var results = new List<(byte[] Bytes, string Source)>();
            try
            {
                using var memory = new MemoryStream(fileBytes, writable: false);
                using var document = PdfDocument.Open(memory);

                // Pages are numbered from 1 in source tags and images from 0 within each page, so
                // the third image on the second page is tagged pdf:page2#2.
                var pageNumber = 0;
                foreach (var page in document.GetPages())
                {
                    ct.ThrowIfCancellationRequested();
                    pageNumber++;

                    var imageIndex = 0;
                    foreach (var pdfImage in page.GetImages())
                    {
                        byte[]? bytes = null;

                        try
                        {
                            // Prefer the PNG PdfPig builds when it can decode the image; fall
                            // back to RawBytes for filters it doesn't decode (DCT, JPX), which
                            // are already encoded image streams.
                            if (pdfImage.TryGetPng(out var png) && png is { Length: > 0 })
                            {
                                bytes = png;
                            }
                            else if (pdfImage.RawBytes.Length > 0)
                            {
                                bytes = pdfImage.RawBytes.ToArray();
                            }
                        }
                        catch (Exception ex)
                        {
                            // Malformed streams raise here — skip the one image, keep the rest.
                            _logger?.LogDebug(ex, "Failed to decode PDF image on page {Page}", pageNumber);
                        }

                        // A candidate is added only when one of the two branches produced
                        // non-empty bytes; a decode exception leaves bytes null, so only that
                        // image is dropped.
                        if (bytes is { Length: > 0 })
                        {
                            results.Add((bytes, $"pdf:page{pageNumber}#{imageIndex}"));
                        }

                        // The index advances even for images that yielded no bytes, so tags keep
                        // each image's position on the page and can skip numbers.
                        imageIndex++;
                    }
                }
            }
            catch (Exception ex)
            {
                // A document PdfPig cannot open yields an empty list, a failure after some pages
                // keeps the images already gathered, and PDFs never fall back to carving.
                _logger?.LogWarning(ex, "Failed to extract images from PDF");
            }

            return results;
        }

        /// <summary>
        /// Last-resort extraction: scans the raw bytes for PNG/JPEG signatures and carves out
        /// complete streams. Used for unknown extensions, corrupted containers, and binary blobs
        /// that aren't understood by any structured extractor.
        /// </summary>
        private List<(byte[] Bytes, string Source)> CarveBySignatures(byte[] data)
        {
            // carveOrdinal numbers carved streams of both kinds in one sequence, so tags read
            // carved:png#0, carved:jpeg#1 and so on in byte order.
            var results = new List<(byte[] Bytes, string Source)>();
            var carveOrdinal = 0;
            var i = 0;

            while (i < data.Length)
            {
                var nextPng = IndexOf(data, PngSignature, i);
                var nextJpeg = IndexOf(data, JpegSignature, i);

                // Min treats -1 as not found: a PNG at 40 and no JPEG gives 40, and both -1 gives
                // -1, which ends the scan.
                var next = Min(nextPng, nextJpeg);
                if (next < 0)
                {
                    break; // No more signatures in the rest of the stream.
                }

                int end;
                // The two signatures differ in their first byte, so they never share a start
                // position and equality picks the type of the earlier match; when only a JPEG is
                // found, nextPng is -1 and the else branch runs.
                if (next == nextPng)
                {
                    end = FindPngEnd(data, nextPng);
                    if (end > nextPng)
                    {
                        results.Add((Slice(data, nextPng, end), $"carved:png#{carveOrdinal++}"));
                        // Scanning resumes at the exclusive end, so bytes inside an accepted
                        // stream are not searched again.
                        i = end;
                        continue;
                    }
                }
                else
                {
                    end = FindJpegEnd(data, nextJpeg);
                    if (end > nextJpeg)
                    {
                        results.Add((Slice(data, nextJpeg, end), $"carved:jpeg#{carveOrdinal++}"));
                        i = end;
                        continue;
                    }
                }

                // Signature found but no valid terminator — skip the signature byte and keep going.
                i = next + 1;
            }

            return results;
        }

        /// <summary>
        /// Finds the end (exclusive) of a PNG stream starting at <paramref name="start"/> by
        /// locating the IEND marker. The 4-byte chunk-type field is followed by a 4-byte CRC32,
        /// so the end is <c>IEND + 8</c>. Returns -1 if none found.
        /// </summary>
        private static int FindPngEnd(byte[] data, int start)
        {
            var iend = IndexOf(data, PngIendChunk, start + PngSignature.Length);
            if (iend < 0)
            {
                return -1;
            }

            // Example: IEND found at 300 gives an exclusive end of 308; if fewer than 4 bytes
            // follow the marker, the stream counts as truncated and -1 is returned.
            var end = iend + PngIendChunk.Length + 4; // type (4) + CRC32 (4)
            return end <= data.Length ? end : -1;
        }

        /// <summary>
        /// Finds the end (exclusive) of a JPEG stream starting at <paramref name="start"/> by
        /// locating the first EOI marker (FF D9) after the SOI. Returns -1 if none found.
        /// </summary>
        private static int FindJpegEnd(byte[] data, int start)
        {
            var eoi = IndexOf(data, JpegEndMarker, start + JpegSignature.Length);
            // Example: a SOI at 0 starts the EOI search at 3, and an EOI at 500 gives an exclusive
            // end of 502; no length check is needed because IndexOf only reports complete matches.
            return eoi < 0 ? -1 : eoi + JpegEndMarker.Length; // EOI marker length
        }

        /// <summary>
        /// Decodes, size-filters, optionally downscales, and PNG-normalises a raw image payload.
        /// Returns <c>null</c> for payloads that aren't decodable images (vector formats, truncated
        /// carved streams, etc.) — those are silently skipped.
        /// </summary>
        private DiagramImage? TryPrepare(byte[] raw, int ordinal, string source, int minLongSidePx)
        {
            try
            {
                // DecodeBounds parses the header without decompressing pixels, so the min-size
                // filter below can reject cheaply.
                var info = SKBitmap.DecodeBounds(raw);
                // A non-positive size means no usable header was found, and returning null here
                // skips the full decode.
                if (info.Width <= 0 || info.Height <= 0)
                {
                    return null;
                }

                var originalWidth = info.Width;
                var originalHeight = info.Height;
                // Only the longer side is compared, so a 1200x40 banner passes a 500 px minimum
                // while a 450x450 image does not.
                var longSide = Math.Max(originalWidth, originalHeight);

                // Skip icons / bullets / tiny fragments.
                if (longSide < minLongSidePx)
                {
                    return null;
                }

                int width = originalWidth;
                int height = originalHeight;

                using var decoded = SKBitmap.Decode(raw);
                // decoded is released by its using, while a separate resized bitmap is released in
                // the finally; when no resize happens, bitmap refers to decoded and only the using
                // releases it.
                SKBitmap? resized = null;
                try
                {
                    // Only oversized images (> the long-side budget) are downscaled.
                    if (longSide > _maxLongSidePx)
                    {
                        // Example with the default 8000 px limit: a 12000x9000 scan gives a scale
                        // of 2/3 and is resized to 8000x6000, keeping the aspect ratio.
                        var scale = (double)_maxLongSidePx / longSide;
                        // Math.Max keeps each side at least 1 px: a 20000x1 strip scaled by 0.4
                        // would round its height to 0, which is raised to 1.
                        width = Math.Max(1, (int)Math.Round(originalWidth * scale));
                        height = Math.Max(1, (int)Math.Round(originalHeight * scale));
                        resized = decoded.Resize(new SKSizeI(width, height), ResizeSampling);
                    }

                    var bitmap = resized ?? decoded;
                    using var output = new MemoryStream();
                    // Every kept image is re-encoded as PNG, even a carved JPEG or a raw PDF
                    // stream, which is why MimeType is fixed to image/png below.
                    bitmap.Encode(output, SKEncodedImageFormat.Png, 100);

                    return new DiagramImage
                    {
                        Content = output.ToArray(),
                        MimeType = "image/png",
                        Width = width,
                        Height = height,
                        OriginalWidth = originalWidth,
                        OriginalHeight = originalHeight,
                        Ordinal = ordinal,
                        Source = source
                    };
                }
                finally
                {
                    resized?.Dispose();
                }
            }
            catch (Exception ex)
            {
                // Not a decodable bitmap (compressed metafile wrappers, truncated carved stream,
                // proprietary format) - skip, don't fail the whole document.
                _logger?.LogDebug(ex, "Skipping non-decodable image candidate from {Source}", source);
                return null;
            }
        }

        /// <summary>
        /// Combines two IndexOf results where -1 means not found: returns the smaller non-negative
        /// index, or -1 only when both are -1.
        /// </summary>
        private static int Min(int a, int b)
        {
            if (a < 0) return b;
            if (b < 0) return a;
            return Math.Min(a, b);
        }

        /// <summary>
        /// Copies the half-open range from start up to end, so a PNG from 40 to 308 gives a
        /// 268-byte array.
        /// </summary>
        private static byte[] Slice(byte[] data, int start, int end)
        {
            var length = end - start;
            var result = new byte[length];
            Array.Copy(data, start, result, 0, length);
            return result;
        }

        /// <summary>
        /// Linear byte-by-byte search that returns the first index at or after start where needle
        /// fits and fully matches, or -1; a negative start is clamped to 0.
        /// </summary>
        private static int IndexOf(byte[] haystack, byte[] needle, int start)
        {
            // limit is the last index where needle still fits: a 10-byte haystack and a 3-byte
            // needle give 7, and a needle longer than the haystack makes limit negative so the
            // loop never runs.
            var limit = haystack.Length - needle.Length;
            for (var index = Math.Max(0, start); index <= limit; index++)
            {
                var match = true;
                for (var k = 0; k < needle.Length; k++)
                {
                    if (haystack[index + k] != needle[k])
                    {
                        match = false;
                        break;
                    }
                }

                if (match)
                {
                    return index;
                }
            }

            return -1;
        }

        /// <summary>
        /// Linear filtering for the downscale in TryPrepare; as a static readonly field it is set
        /// when the type initialises, whatever its place in the class.
        /// </summary>
        private static readonly SKSamplingOptions ResizeSampling =
            new(SKFilterMode.Linear);
    }
}

using SkiaSharp;

namespace WelveLia.Infrastructure.Ai.Services.ImageExtraction
{
    /// <summary>
    /// One diagram candidate extracted from a source document: the (re-encoded) PNG bytes plus
    /// the metadata needed to render it through the multimodal LLM.
    /// </summary>
    public sealed class DiagramImage
    {
        /// <summary>PNG-encoded bytes (re-encoded, optionally downscaled). Never empty.</summary>
        public required byte[] Content { get; init; }

        /// <summary>Always <c>image/png</c> — extracted images are normalised to PNG.</summary>
        public required string MimeType { get; init; }

        /// <summary>Width of <see cref="Content"/> in pixels (after any downscale).</summary>
        public required int Width { get; init; }

        /// <summary>Height of <see cref="Content"/> in pixels (after any downscale).</summary>
        public required int Height { get; init; }

        /// <summary>Width of the image as encoded in the source document (before any downscale).</summary>
        public required int OriginalWidth { get; init; }

        /// <summary>Height of the image as encoded in the source document (before any downscale).</summary>
        public required int OriginalHeight { get; init; }

        /// <summary>Zero-based index of the image within the document, in document order.</summary>
        public required int Ordinal { get; init; }

        /// <summary>
        /// Where the image came from, for diagnostics only. One of:
        /// <c>pdf:page{n}#{k}</c>, <c>zip:{entry}</c>, <c>carved:png</c>, <c>carved:jpeg</c>,
        /// <c>image:{ext}</c> (a standalone raster source file).
        /// </summary>
        public required string Source { get; init; }
    }
}

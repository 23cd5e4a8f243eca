/*
 * Crops regions of a diagram bitmap, shrinks them to a side limit and encodes them as PNG. Each
 * result carries the scale and offset needed to map coordinates in the rendered image back to
 * source pixels. The class also plans which regions to render: overlapping grid tiles, overlapping
 * full-height columns, or horizontal bands between dark separator rows, taken as lane boundaries.
 */
using SkiaSharp;

namespace WelveLia.Infrastructure.Ai.Services.DiagramExtraction;

/// <summary>
/// Рендеринг областей (тайлов/колонок/дорожек) схемы в PNG + пересчёт
/// координат из пикселей рендера в пиксели исходной схемы.
/// </summary>
public static class DiagramRegionRenderer
{
    private static readonly SKSamplingOptions ResizeSampling =
        new(SKFilterMode.Linear);

    public readonly record struct RenderedRegion(
        byte[] Png,
        double Scale,
        int OffsetX,
        int OffsetY)
    {
        /// <summary>
        /// Undoes the downscale, then adds the crop offset: with Left 1000 and scale 0.5, model x
        /// 300 gives 1000 + 600 = 1600.
        /// </summary>
        public double ToSourceX(double modelX) => OffsetX + modelX / Scale;
        public double ToSourceY(double modelY) => OffsetY + modelY / Scale;
    }

    /// <summary>
    /// Вырезает область из исходной схемы и масштабирует её так, чтобы большая
    /// сторона не превышала maxSide. Возвращает PNG и параметры пересчёта.
    /// </summary>
    public static RenderedRegion RenderRegion(SKBitmap source, SKRectI region, int maxSide)
    {
        // The region is clamped to the bitmap. If nothing is left after clamping, the whole image
        // is rendered instead, with offset 0,0.
        region = new SKRectI(
            Math.Max(region.Left, 0),
            Math.Max(region.Top, 0),
            Math.Min(region.Right, source.Width),
            Math.Min(region.Bottom, source.Height));
        if (region.Right <= region.Left || region.Bottom <= region.Top)
            region = new SKRectI(0, 0, source.Width, source.Height);

        var longest = Math.Max(region.Width, region.Height);
        // Scale only ever shrinks: a 3600×1200 region with maxSide 1800 gets 0.5 and renders at
        // 1800×600, while smaller regions keep 1.0.
        var scale = longest > maxSide ? (double)maxSide / longest : 1.0;
        var resultWidth = Math.Max(1, (int)Math.Round(region.Width * scale));
        var resultHeight = Math.Max(1, (int)Math.Round(region.Height * scale));

        using var cropped = new SKBitmap(region.Width, region.Height, isOpaque: false);
        using (var canvas = new SKCanvas(cropped))
        {
            // Drawing the source shifted by minus the region origin leaves exactly the region on
            // the crop-sized bitmap.
            canvas.DrawBitmap(source, -region.Left, -region.Top);
        }

        SKBitmap? scaled = null;
        try
        {
            // Resize happens only when shrinking. The resized copy is disposed in finally, and the
            // crop by its using.
            if (scale < 1.0)
                scaled = cropped.Resize(new SKSizeI(resultWidth, resultHeight), ResizeSampling);
            var bitmap = scaled ?? cropped;
            using var stream = new MemoryStream();
            bitmap.Encode(stream, SKEncodedImageFormat.Png, 100);
            return new RenderedRegion(stream.ToArray(), scale, region.Left, region.Top);
        }
        finally
        {
            scaled?.Dispose();
        }
    }

    public static RenderedRegion RenderFull(SKBitmap source, int maxSide) =>
        RenderRegion(source, new SKRectI(0, 0, source.Width, source.Height), maxSide);

    /// <summary>
    /// Сетка перекрывающихся тайлов, покрывающая всю схему без потерь на границах.
    /// </summary>
    public static IReadOnlyList<SKRectI> BuildGridTiles(
        int width, int height, int preferredTileSize = 1800, int overlap = 220, int maxTiles = 16)
    {
        // Non-positive sizes yield no tiles.
        if (width <= 0 || height <= 0)
            return Array.Empty<SKRectI>();

        // Each axis is counted separately. The larger count is then lowered until the product fits
        // maxTiles, which makes tiles wider than preferredTileSize.
        var columns = ColumnsOrRows(width, preferredTileSize, overlap);
        var rows = ColumnsOrRows(height, preferredTileSize, overlap);
        while (columns * rows > maxTiles && (columns > 1 || rows > 1))
        {
            if (columns >= rows && columns > 1)
                columns--;
            else if (rows > 1)
                rows--;
            else
                break;
        }

        var result = new List<SKRectI>();
        // Width minus overlap is split evenly, and each tile spans ceil(step) plus overlap,
        // clipped at the edge. For width 5000 with 4 columns, step is 1195, tiles start at 0,
        // 1195, 2390 and 3585 with width 1415, and the last ends at 5000.
        var stepX = columns > 1 ? (double)(width - overlap) / columns : width;
        var stepY = rows > 1 ? (double)(height - overlap) / rows : height;

        for (var row = 0; row < rows; row++)
        for (var col = 0; col < columns; col++)
        {
            var x = (int)Math.Floor(col * stepX);
            var y = (int)Math.Floor(row * stepY);
            var tileW = Math.Min(width - x, (int)Math.Ceiling(stepX) + overlap);
            var tileH = Math.Min(height - y, (int)Math.Ceiling(stepY) + overlap);
            if (tileW > 0 && tileH > 0)
                result.Add(new SKRectI(x, y, x + tileW, y + tileH));
        }

        return result;
    }

    /// <summary>Вертикальные колонки (для схем из множества озаглавленных дорожек).</summary>
    public static IReadOnlyList<SKRectI> BuildColumns(
        int width, int height, int columnWidth = 2400, int overlap = 400)
    {
        if (width <= 0 || height <= 0)
            return Array.Empty<SKRectI>();

        // A diagram no wider than one column is returned whole.
        if (width <= columnWidth)
            return new[] { new SKRectI(0, 0, width, height) };

        // For width 5000, stride 2000 gives 3 columns and a step of about 1533.3. Columns start at
        // 0, 1533 and 3066, each 1934 wide, ending at 5000.
        var stride = Math.Max(1, columnWidth - overlap);
        var columns = Math.Max(1, (int)Math.Ceiling((double)width / stride));
        var step = (double)(width - overlap) / columns;
        var result = new List<SKRectI>();

        for (var col = 0; col < columns; col++)
        {
            var x = (int)Math.Floor(col * step);
            var tileW = Math.Min(width - x, (int)Math.Ceiling(step) + overlap);
            if (tileW > 0)
                result.Add(new SKRectI(x, 0, x + tileW, height));
        }

        return result;
    }

    /// <summary>
    /// Returns 1 when the extent fits in one tile, else ceil(extent / stride). Stride is floored at
    /// 1 when overlap is at least the tile size.
    /// </summary>
    private static int ColumnsOrRows(int extent, int preferredTileSize, int overlap)
    {
        if (extent <= preferredTileSize)
            return 1;
        var stride = Math.Max(1, preferredTileSize - overlap);
        return Math.Max(1, (int)Math.Ceiling((double)extent / stride));
    }

    /// <summary>
    /// Эвристика: границы дорожек — широкие сплошные горизонтальные тёмные полосы.
    /// Возвращает диапазоны Y между соседними границами дорожек или пустой список,
    /// если разделителей не найдено.
    /// </summary>
    public static IReadOnlyList<(int Top, int Bottom)> DetectLaneBands(
        SKBitmap source, double darkRowThreshold = 0.5)
    {
        var width = source.Width;
        var height = source.Height;
        using var pixmap = source.PeekPixels();

        var darkRows = new List<int>();
        // Each row is copied into this one-row BGRA unpremultiplied buffer, so its byte order is
        // known whatever the source format is.
        using var scratch = new SKBitmap(new SKImageInfo(width, 1, SKColorType.Bgra8888, SKAlphaType.Unpremul));
        using var scratchPixmap = scratch.PeekPixels();

        for (var y = 0; y < height; y++)
        {
            // Rows that fail conversion count as not dark.
            if (!pixmap.ReadPixels(scratchPixmap, 0, y))
                continue;

            var pixels = scratch.GetPixelSpan();
            var darkPixels = 0;
            // A pixel is dark when the mean of its B, G and R bytes is below 128; alpha is
            // ignored.
            for (var i = 0; i < pixels.Length; i += 4)
                if ((pixels[i] + pixels[i + 1] + pixels[i + 2]) / 3 < 128)
                    darkPixels++;
            if ((double)darkPixels / width > darkRowThreshold)
                darkRows.Add(y);
        }

        var clusters = new List<int>();
        foreach (var row in darkRows)
        {
            // Each row is compared with the first row of the latest cluster, so a dark run longer
            // than four rows opens a new cluster every four rows.
            if (clusters.Count <= 0 || row - clusters[^1] > 3)
                clusters.Add(row);
        }

        var bands = new List<(int, int)>();
        // Bands lie between consecutive clusters more than 30 px apart; space above the first
        // cluster and below the last is not returned, and fewer than two clusters give an empty
        // list.
        for (var i = 0; i + 1 < clusters.Count; i++)
        {
            var top = clusters[i];
            var bottom = clusters[i + 1];
            if (bottom - top > 30)
                bands.Add((top, bottom));
        }

        return bands;
    }
}

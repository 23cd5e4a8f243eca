/*
 * Captures React Flow process-map pages. BuildUrl forms the process-map address. PrepareAsync
 * measures the canvas and clamps the requested scale. It then sizes the viewport either to the
 * whole map, when both sides fit within 8192 px, or to a single tile. When the output is larger
 * than that, TryTiledScreenshotAsync moves the canvas viewport tile by tile, screenshots each tile
 * and pastes it into one SkiaSharp bitmap, which is encoded with a DPI taken from the scale. Both
 * methods derive the same clamped scale from the canvas bounds, so they must stay in step.
 */
using Microsoft.Extensions.Logging;
using WelveLia.ChromiumCore.Extensions;
using WelveLia.ChromiumCore.Imaging;
using WelveLia.ChromiumCore.Models;
using PuppeteerSharp;
using SkiaSharp;

namespace WelveLia.ChromiumCore.Handlers;

/// <summary>
/// Screenshot handler for ProcessMap / ADL canvas (React Flow) pages.
/// </summary>
public sealed class ProcessMapScreenshotHandler(ILogger<ProcessMapScreenshotHandler> logger) : IScreenshotPageHandler
{
    private const int MAX_SINGLE_SHOT_SIZE = 8192; // Chrome's physical pixel limit per dimension
    /// <summary>
    /// Equal to the single-shot limit. Each tile is pasted at a multiple of this size in the output
    /// bitmap.
    /// </summary>
    private const int TILE_SIZE = 8192;
    // Cap canvas-space size of each renderZoom layer so tile transforms can rasterize with
    // oversampling on a fractional device-pixel-ratio page (Chrome's viewport limit is 10 000 CSS px).
    private const double MAX_LAYER_CSS = 16000d;
    // Safety caps: output bitmaps must fit in SKBitmap's managed allocation, and very wide/thin
    // canvases would otherwise request near-2 GB buffers (or exceed Chrome's renderer stack).
    private const double MAX_EXPORT_SIDE = 40000d;
    /// <summary>
    /// Caps the total output pixel count, in addition to the per-side cap.
    /// </summary>
    private const double MAX_EXPORT_PIXELS = 8e8;

    /// <summary>
    /// Returns the smallest of the requested scale, the two side caps and the area cap. Example: a
    /// 20000×1000 canvas at scale 3 gives a side cap of 40000/20000 = 2 and an area cap of
    /// sqrt(8e8/2e7) ≈ 6.32, so the scale is 2 and the output is 40000×2000.
    /// </summary>
    private double ClampExportScale(Rect rect, double requestedScale)
    {
        // An empty or negative size avoids division by zero. PrepareAsync then computes a zero
        // physical size and skips the capture.
        if (rect.Width <= 0 || rect.Height <= 0)
        {
            return requestedScale;
        }

        var scale = requestedScale;
        scale = Math.Min(scale, MAX_EXPORT_SIDE / rect.Width);
        scale = Math.Min(scale, MAX_EXPORT_SIDE / rect.Height);
        // The square root is needed because the scale multiplies both dimensions.
        scale = Math.Min(scale, Math.Sqrt(MAX_EXPORT_PIXELS / ((double)rect.Width * rect.Height)));

        if (scale < requestedScale)
        {
            logger.LogInformation(
                "[Screenshot] Export scale clamped {Requested} → {Clamped} for canvas {W}×{H} (side/memory limit)",
                requestedScale, scale, rect.Width, rect.Height);
        }

        return scale;
    }

    // Splits total scale into (renderZoom, dsf) for tiling. renderZoom is kept at or below
    // the CSS viewport limit so each layer can be rasterized with oversampling (dsf := 1 path),
    // otherwise tile PNGs on fractional-dsf pages end up resampled/blurry.
    private static (double renderZoom, double dsf) SplitScale(Rect rect, double scale)
    {
        // Examples: a 32000×4000 canvas at scale 2 gives renderZoom = min(1, 16000/32000) = 0.5
        // and dsf = 4. A 5000×3000 canvas at scale 2 gives renderZoom 1 and dsf 2. A scale below 1
        // on a small canvas gives renderZoom = scale and dsf 1.
        var maxSide = Math.Max(rect.Width, rect.Height);
        if (maxSide <= 0 || scale <= 0)
        {
            return (scale, 1);
        }

        var renderZoom = Math.Min(1, MAX_LAYER_CSS / maxSide);
        renderZoom = Math.Min(renderZoom, scale);
        var dsf = scale / renderZoom;
        return (renderZoom, dsf);
    }

    /// <summary>
    /// The other methods cast the request without checking it, so they rely on being called only
    /// after this returns true.
    /// </summary>
    public bool CanHandle(ScreenshotRequest request) => request is ProcessMapScreenshotRequest;

    public string BuildUrl(ScreenshotRequest request, string baseAppUrl)
    {
        var mapRequest = (ProcessMapScreenshotRequest)request;
        // Trimming the trailing slash avoids a double slash. The branch parameter is added only
        // when a value is present.
        var url = $"{baseAppUrl.TrimEnd('/')}/process-map?mapId={mapRequest.MapId}&fullscreen=true";
        if (mapRequest.BranchId.HasValue)
        {
            url += $"&branchId={mapRequest.BranchId}";
        }
        return url;
    }

    public async Task<(int PhysicalWidth, int PhysicalHeight)> PrepareAsync(IPage page, ScreenshotRequest request)
    {
        // Excluded elements are hidden before anything is measured or captured.
        await page.HideElementsExcludedFromMapExport();

        var mapRequest = (ProcessMapScreenshotRequest)request;

        var canvasBounds = await page.GetCanvasBounds();
        var scale = ClampExportScale(canvasBounds, mapRequest.DeviceScaleFactor);
        // Convert.ToInt32 rounds to the nearest integer, not toward zero.
        var physicalWidth = Convert.ToInt32(canvasBounds.Width * scale);
        var physicalHeight = Convert.ToInt32(canvasBounds.Height * scale);

        if (physicalWidth == 0 || physicalHeight == 0)
        {
            // A zero-sized result tells the caller to skip the capture as an empty map.
            return (0, 0);
        }

        if (physicalWidth <= MAX_SINGLE_SHOT_SIZE && physicalHeight <= MAX_SINGLE_SHOT_SIZE)
        {
            logger.LogInformation("[Screenshot] Single-shot mode: logical {LogW}×{LogH}, physical {PhysW}×{PhysH}, scale {Scale}",
                canvasBounds.Width, canvasBounds.Height, physicalWidth, physicalHeight, scale);

            // With a device scale factor of 1, CSS pixels equal output pixels, and fitView then
            // fits the whole map into this viewport.
            await page.SetViewportAsync(new ViewPortOptions
            {
                Width = physicalWidth,
                Height = physicalHeight,
                DeviceScaleFactor = 1
            });

            await page.FitCanvasView();
            await page.ClearCanvasBackground();
            await page.WaitForRender();

            return (physicalWidth, physicalHeight);
        }
        else
        {
            // These tile counts are used only for logging here. TryTiledScreenshotAsync computes
            // its own grid.
            var tilesX = (int)Math.Ceiling((canvasBounds.Width * scale) / TILE_SIZE);
            var tilesY = (int)Math.Ceiling((canvasBounds.Height * scale) / TILE_SIZE);

            var (renderZoom, dsf) = SplitScale(canvasBounds, scale);

            logger.LogInformation("[Screenshot] Tiling mode: logical {LogW}×{LogH}, physical {PhysW}×{PhysH}, scale {Scale} (renderZoom {RZ} × dsf {DSF}), tiles {TX}×{TY}",
                canvasBounds.Width, canvasBounds.Height, physicalWidth, physicalHeight, scale, renderZoom, dsf, tilesX, tilesY);

            // Dividing by dsf makes each tile render to TILE_SIZE physical pixels. For example,
            // dsf 4 gives a 2048 CSS px viewport. Ceiling ensures the tile is never smaller than
            // TILE_SIZE.
            var tileSize = (int)Math.Ceiling(TILE_SIZE / dsf);
            await page.SetViewportAsync(new ViewPortOptions
            {
                Width = tileSize,
                Height = tileSize,
                DeviceScaleFactor = dsf
            });

            // There is no fitView in tiling mode, because each tile positions the canvas itself
            // through SetCanvasViewport.
            await page.ClearCanvasBackground();

            return (physicalWidth, physicalHeight);
        }
    }

    public async Task<byte[]?> TryTiledScreenshotAsync(IPage page, ScreenshotRequest request,
        int totalPhysWidth, int totalPhysHeight, CancellationToken cancellationToken)
    {
        // Returning null for sizes within the single-shot limit lets the caller fall back to a
        // single capture.
        if (totalPhysWidth <= MAX_SINGLE_SHOT_SIZE && totalPhysHeight <= MAX_SINGLE_SHOT_SIZE)
        {
            return null;
        }

        var mapRequest = (ProcessMapScreenshotRequest)request;
        var format = mapRequest.Format;

        var canvasBounds = await page.GetCanvasBounds();
        var totalScale = ClampExportScale(canvasBounds, mapRequest.DeviceScaleFactor);
        var (renderZoom, _) = SplitScale(canvasBounds, totalScale);
        // This is the canvas span covered by one tile. For example, totalScale 2 gives 4096 canvas
        // units per tile.
        var tileCanvasWidth = (double)TILE_SIZE / totalScale;
        var tileCanvasHeight = (double)TILE_SIZE / totalScale;
        var tilesX = (int)Math.Ceiling(canvasBounds.Width / tileCanvasWidth);
        var tilesY = (int)Math.Ceiling(canvasBounds.Height / tileCanvasHeight);

        logger.LogInformation("[Screenshot] Starting tiling: output {W}×{H} px, tile {TW} canvas units, grid {TX}×{TY}, scale {Scale} (renderZoom {RZ})",
            totalPhysWidth, totalPhysHeight, tileCanvasWidth, tilesX, tilesY, totalScale, renderZoom);

        using var output = new SKBitmap(totalPhysWidth, totalPhysHeight);
        using var canvas = new SKCanvas(output);
        // JPEG has no alpha channel, so gaps are filled with white. PNG keeps them transparent.
        canvas.Clear(format == ExportFormat.JPG ? SKColors.White : SKColors.Transparent);

        // Converts the scale to DPI against the 96 CSS px per inch baseline. For example, scale 3
        // gives 288.
        var dpi = totalScale * 96;

        // Nearest-neighbor: tile bitmaps are already resolution-matched and bilinear/mipmap
        // sampling would blur every button, icon, and line.
        var tileSampling = new SKSamplingOptions(SKFilterMode.Nearest);
        using var tilePaint = new SKPaint();

        // Tiles are always captured as lossless PNG, whatever the output format. The background is
        // omitted only for PNG output, so transparency survives.
        var tileScreenshotOptions = new ScreenshotOptions
        {
            OmitBackground = format == ExportFormat.PNG,
            Type = ScreenshotType.Png,
            CaptureBeyondViewport = false,
            OptimizeForSpeed = true,
            BurstMode = true
        };

        for (var row = 0; row < tilesY; row++)
        {
            for (var col = 0; col < tilesX; col++)
            {
                cancellationToken.ThrowIfCancellationRequested();

                var baseX = canvasBounds.X + (col * tileCanvasWidth);
                var baseY = canvasBounds.Y + (row * tileCanvasHeight);
                // A negative offset scaled by renderZoom moves the tile's canvas origin to the
                // viewport's top-left corner. The page's dsf then scales it up to TILE_SIZE
                // physical pixels.
                var offsetX = -baseX * renderZoom;
                var offsetY = -baseY * renderZoom;

                logger.LogInformation("[Screenshot] Tile ({Col},{Row}): canvas origin ({BX:F0},{BY:F0}), vp offset ({VX:F0},{VY:F0}), renderZoom={RZ}",
                    col, row, baseX, baseY, offsetX, offsetY, renderZoom);

                await page.SetCanvasViewport(offsetX, offsetY, renderZoom);
                var tileData = await page.ScreenshotDataAsync(tileScreenshotOptions);

                // Right and bottom edge tiles may extend past the output size. The canvas clips
                // whatever falls outside the bitmap.
                var pasteX = col * TILE_SIZE;
                var pasteY = row * TILE_SIZE;
                using var tileImage = SKImage.FromEncodedData(tileData);
                canvas.DrawImage(tileImage, pasteX, pasteY, tileSampling, tilePaint);

                logger.LogInformation("[Screenshot] Tile ({Col},{Row}) done: pasted at ({PX},{PY})", col, row, pasteX, pasteY);
            }
        }

        logger.LogInformation("[Screenshot] Tiling complete, encoding as {Format}", format);

        // Encoding embeds the computed DPI in the PNG or JPEG header.
        return SkiaImageEncoder.Encode(output, format, dpi);
    }
}

/*
 * Places the map image that was rendered earlier, held as PNG bytes on the conversion context,
 * into the DOCX as an inline picture in its own paragraph. Handle throws when a failure reason is
 * set and writes a text placeholder when there are no bytes. Otherwise it stores the bytes in one
 * image part and caches that part's relationship ID on the context. It sizes the picture from the
 * PNG header and the render DPI, within a box that depends on the section's orientation, and
 * CreateDrawing builds the DrawingML markup around the ID and size.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using A = DocumentFormat.OpenXml.Drawing;
using Pic = DocumentFormat.OpenXml.Drawing.Pictures;
using Drawing = DocumentFormat.OpenXml.Drawing.Wordprocessing;

namespace WelveLia.Export.TipTapToDocx.NodeHandlers;

/// <summary>
/// 处理 mapImage 节点：将预渲染的 PNG 图片以内嵌方式添加到 DOCX 文档
/// </summary>
public static class MapImageHandler
{
    /// <summary>
    /// There are 914400 EMU in one inch. The four limits below are the largest picture box for each
    /// orientation: landscape is wider and shorter than portrait.
    /// </summary>
    private const long EmuPerInch = 914400L;
    private const long PortraitMaxWidthEmu = 5715000L;
    private const long PortraitMaxHeightEmu = 7900000L;
    private const long LandscapeMaxWidthEmu = 9072000L;
    private const long LandscapeMaxHeightEmu = 6120000L;

    public static void Handle(ConversionContext context)
    {
        var result = context.MapImage;

        // This check comes before the bytes check, so a set failure reason throws even when image
        // data is also present. Only BrowserUnavailable gets its own localized message.
        if (result.Failure is { } failure)
        {
            var reason = result.Failure.Value;
            var message = reason switch
            {
                MapImageFailureReason.BrowserUnavailable => context.Localized.MapRenderBrowserUnavailable,
                _ => context.Localized.MapRenderFailed
            };

            // 渲染失败必须终止导出流程，避免生成缺少关键地图内容的“成功” DOCX
            throw new MapImageRenderException(failure, message, result.Cause);
        }

        // Null and zero-length arrays both take this path. Preserve keeps any leading or trailing
        // spaces in the localized text.
        if (result.Bytes is not { Length: > 0 })
        {
            // 没有图片数据：插入空地图占位符段落
            var placeholderParagraph = new Paragraph(
                new Run(
                    new Text(context.Localized.EmptyMapPlaceholder) { Space = SpaceProcessingModeValues.Preserve }));
            context.CurrentContainer.AppendChild(placeholderParagraph);
            return;
        }

        // 同一文档只添加一次地图图片部件，之后复用其关系 ID
        if (context.MapImageRelationshipId is null)
        {
            // Only the first map node that has bytes creates the part. Every later map image in
            // the same document references these same bytes through the cached ID.
            var imagePart = context.MainPart.AddImagePart(ImagePartType.Png, null);
            using (var imageStream = new MemoryStream(result.Bytes))
            {
                imagePart.FeedData(imageStream);
            }
            context.MapImageRelationshipId = context.MainPart.GetIdOfPart(imagePart);
        }

        // 按当前横/竖节最大可用区域计算地图尺寸，保持原始像素比例
        var isLandscape = string.Equals(
            context.CurrentSectionOrientation,
            "landscape",
            StringComparison.OrdinalIgnoreCase);
        // Any value other than a case-insensitive "landscape", including null, uses the portrait
        // limits.
        var maxWidthEmu = isLandscape ? LandscapeMaxWidthEmu : PortraitMaxWidthEmu;
        var maxHeightEmu = isLandscape ? LandscapeMaxHeightEmu : PortraitMaxHeightEmu;
        var (widthEmu, heightEmu) = CalculateImageSizeEmu(result.Bytes, result.Dpi, maxWidthEmu, maxHeightEmu);

        // Each drawing takes a new id from the context counter, and CreateDrawing also uses it in
        // the MapImageN name.
        var docPropertyId = context.GetNextDocPropertyId();
        var drawing = CreateDrawing(context.MapImageRelationshipId, widthEmu, heightEmu, docPropertyId);

        var paragraph = new Paragraph(new Run(drawing));
        context.CurrentContainer.AppendChild(paragraph);
    }

    // 根据图片像素尺寸和渲染 DPI 计算 EMU 尺寸，确保图片不超出可用区域
    private static (long WidthEmu, long HeightEmu) CalculateImageSizeEmu(
        byte[] imageBytes, int dpi, long maxWidthEmu, long maxHeightEmu)
    {
        var (pixelWidth, pixelHeight) = ReadPngSize(imageBytes);
        // Data that is not a PNG, or a size read as negative, falls back to the full maximum width
        // and 70% of it as the height, for example 5,715,000 × 4,000,500 EMU in portrait.
        if (pixelWidth <= 0 || pixelHeight <= 0)
        {
            // 无法读取尺寸时使用默认值
            return (maxWidthEmu, (long)(maxWidthEmu * 0.7));
        }

        // 像素 → 英寸 → EMU
        var widthEmu = (long)pixelWidth * EmuPerInch / dpi;
        var heightEmu = (long)pixelHeight * EmuPerInch / dpi;

        // 整体按比例缩放，确保不超出最大宽度
        if (widthEmu > maxWidthEmu)
        {
            // Example: 1200×900 px at 150 DPI gives 7,315,200 × 5,486,400 EMU. That is wider than
            // the portrait limit, so the height becomes 5,486,400 × 5,715,000 / 7,315,200 =
            // 4,286,250 and the width becomes 5,715,000.
            heightEmu = heightEmu * maxWidthEmu / widthEmu;
            widthEmu = maxWidthEmu;
        }
        // 再确保不超出最大高度（处理竖长地图）
        if (heightEmu > maxHeightEmu)
        {
            // This step runs after the width step, so when both limits are exceeded the final box
            // fits both and keeps the ratio, apart from integer truncation.
            widthEmu = widthEmu * maxHeightEmu / heightEmu;
            heightEmu = maxHeightEmu;
        }

        // Truncation on a very thin image can reach 0, so each side is kept at 1 EMU or more.
        return (Math.Max(widthEmu, 1), Math.Max(heightEmu, 1));
    }

    // 从 PNG IHDR 块直接读取宽高（16-19=width, 20-23=height, 大端）
    private static (int Width, int Height) ReadPngSize(byte[] bytes)
    {
        // Fewer than 24 bytes cannot reach the width and height fields. Only the first four
        // signature bytes are checked.
        if (bytes.Length < 24 || bytes[0] != 0x89 || bytes[1] != 0x50 || bytes[2] != 0x4E || bytes[3] != 0x47)
        {
            return (0, 0);
        }

        // The bytes are read big-endian into an int, so a value of 2^31 or more comes out negative
        // and the caller treats it as unreadable.
        var width = (bytes[16] << 24) | (bytes[17] << 16) | (bytes[18] << 8) | bytes[19];
        var height = (bytes[20] << 24) | (bytes[21] << 16) | (bytes[22] << 8) | bytes[23];
        return (width, height);
    }

    private static DocumentFormat.OpenXml.Wordprocessing.Drawing CreateDrawing(string relationshipId, long widthEmu, long heightEmu, uint docPropertyId)
    {
        // The picture is inline in the text, not floating. Its size is set twice, in the Extent
        // and in the shape transform, and the Blip's Embed points at the image part's relationship
        // ID.
        var inline = new Drawing.Inline(
            new Drawing.Extent { Cx = widthEmu, Cy = heightEmu },
            new Drawing.DocProperties { Id = docPropertyId, Name = $"MapImage{docPropertyId}" },
            new Drawing.NonVisualGraphicFrameDrawingProperties(
                new A.GraphicFrameLocks { NoChangeAspect = true }),
            new A.Graphic(
                new A.GraphicData(
                    new Pic.Picture(
                        new Pic.NonVisualPictureProperties(
                            new Pic.NonVisualDrawingProperties { Id = 0U, Name = "map.png" },
                            new Pic.NonVisualPictureDrawingProperties()),
                        new Pic.BlipFill(
                            new A.Blip { Embed = relationshipId },
                            new A.Stretch(
                                new A.FillRectangle())),
                        new Pic.ShapeProperties(
                            new A.Transform2D(
                                new A.Offset { X = 0L, Y = 0L },
                                new A.Extents { Cx = widthEmu, Cy = heightEmu }),
                            new A.PresetGeometry(new A.AdjustValueList())
                            { Preset = A.ShapeTypeValues.Rectangle })))
                { Uri = "http://schemas.openxmlformats.org/drawingml/2006/picture" }))
        {
            DistanceFromTop = 0U,
            DistanceFromBottom = 0U,
            DistanceFromLeft = 0U,
            DistanceFromRight = 0U
        };

        return new DocumentFormat.OpenXml.Wordprocessing.Drawing(inline);
    }
}

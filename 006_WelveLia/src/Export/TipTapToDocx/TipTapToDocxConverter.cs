using System.Text.Json;
using System.Text.Json.Serialization;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using WelveLia.Export.TipTapToDocx.NodeHandlers;

namespace WelveLia.Export.TipTapToDocx;

/// <summary>
/// TipTap JSON 문서(ProseMirror 스키마)를 Word(.docx) 파일로 변환하는 변환기입니다.
/// </summary>
public class TipTapToDocxConverter
{
    /// <summary>
    /// TipTap JSON 문자열을 docx 바이트 배열로 변환합니다.
    /// warnings가 주어지면 변환 중 수집된 경고를 추가합니다.
    /// </summary>
    public Task<byte[]> ConvertAsync(
        string tipTapJson,
        byte[]? styleFileBytes = null,
        MapExportContext? mapContext = null,
        MapImageResult? mapImage = null,
        ExportLocalizedStrings? localized = null,
        CancellationToken cancellationToken = default,
        ICollection<string>? warnings = null)
    {
        // A JSON literal null throws here, and malformed JSON throws from the deserializer.
        var document = JsonSerializer.Deserialize<TipTapDocument>(tipTapJson, TipTapJson.Options)
                       ?? throw new InvalidOperationException("Failed to deserialize TipTap JSON");

        using var memoryStream = new MemoryStream();

        // docx 패키지 생성
        using (var wordDocument = WordprocessingDocument.Create(memoryStream, DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
        {
            var mainPart = wordDocument.AddMainDocumentPart();
            mainPart.Document = new DocumentFormat.OpenXml.Wordprocessing.Document();

            var body = new Body();
            mainPart.Document.Body = body;

            // A template is applied only when the style bytes are not empty. Otherwise there are
            // no template sections, and the first section falls back to portrait.
            var templateSections = styleFileBytes is { Length: > 0 } && mainPart.Document is not null
                ? StyleFileIntegrator.ApplyTemplate(mainPart, styleFileBytes)
                : null;

            // 스타일 정의 추가
            DefaultStylesProvider.EnsureHeadingStyles(mainPart);

            // 변환 컨텍스트
            var context = new ConversionContext(body, mainPart, mapContext, mapImage ?? MapImageResult.Empty,
                localized ?? ExportLocalizedStrings.Default)
            {
                TemplateSections = templateSections,
                CurrentSectionOrientation = templateSections is { Count: > 0 } ? templateSections[0].DefaultOrientation : "portrait",
            };

            // TipTap 노드 변환
            if (document.Content is not null)
            {
                foreach (var node in document.Content)
                {
                    // Cancellation is checked only between top-level nodes, so a node that has
                    // started is finished first.
                    cancellationToken.ThrowIfCancellationRequested();
                    NodeDispatcher.Process(node, context);
                }
            }

            // 섹션 속성 추가: 페이지 구분자가 있었거나 양식 템플릿이 있었으면 마지막 섹션 속성을 emit.
            if (context.HasSectionBreaks || context.HasTemplate)
            {
                var currentTemplate = context.CurrentTemplateSection;
                // With a template, the current template section's orientation wins, and the
                // tracked orientation is used only when there is no current section.
                var orientation = context.HasTemplate
                    ? currentTemplate?.DefaultOrientation ?? context.CurrentSectionOrientation
                    : context.CurrentSectionOrientation;
                // Appended last, so these properties close the final section after all content.
                body.AppendChild(SectionBreakHandler.CreateSectionProperties(orientation, currentTemplate));
            }

            mainPart.Document.Save();

            // Warnings are copied only after a successful save. If conversion throws, the caller's
            // collection gets none.
            if (warnings is not null)
            {
                foreach (var warning in context.Warnings)
                {
                    warnings.Add(warning);
                }
            }
        }

        // ToArray runs after the package's using block has closed, so every part has been written
        // into the stream.
        return Task.FromResult(memoryStream.ToArray());
    }
}

/// <summary>
/// TipTap 문서 루트 모델.
/// </summary>
public sealed record TipTapDocument
{
    /// <summary>
    /// 문서 타입 (문서).
    /// </summary>
    public string Type { get; init; } = "";

    /// <summary>
    /// 문서 내용 노드 목록.
    /// </summary>
    public List<TipTapNode>? Content { get; init; }
}

/// <summary>
/// TipTap 본문 노드 모델.
/// </summary>
public sealed record TipTapNode
{
    /// <summary>
    /// 노드 타입 (문단, 표, 이미지 등).
    /// </summary>
    public string Type { get; init; } = "";

    /// <summary>
    /// 속성 컬렉션.
    /// </summary>
    public Dictionary<string, JsonElement>? Attrs { get; init; }

    /// <summary>
    /// 하위 노드 목록 (Paragraph 안의 Text, Table 안의 TableRow 등).
    /// </summary>
    public List<TipTapNode>? Content { get; init; }

    /// <summary>
    /// 마크 리스트 (Bold, Italic, Link 등).
    /// </summary>
    public List<TipTapMark>? Marks { get; init; }

    /// <summary>
    /// 텍스트 출력 (문자열 리프 노드).
    /// </summary>
    public string? Text { get; init; }
}

/// <summary>
/// TipTap 텍스트 마크 모델.
/// </summary>
public sealed record TipTapMark
{
    /// <summary>
    /// 마크 타입 (Bold, Italic, Link 등).
    /// </summary>
    public string Type { get; init; } = "";

    /// <summary>
    /// 마크 속성 (예: 링크의 Href).
    /// </summary>
    public Dictionary<string, JsonElement>? Attrs { get; init; }
}

/// <summary>
/// TipTap 직렬화 옵션(CamelCase 프로퍼티 매핑).
/// </summary>
public static class TipTapJson
{
    /// <summary>
    /// Case-insensitive matching lets property names bind regardless of their casing.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
    };
}

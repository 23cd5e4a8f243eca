namespace WelveLia.Export.TipTapToDocx;

using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

/// <summary>
/// Mutable state for a single conversion: the container stack, id counters, the template section
/// position and the warnings.
/// </summary>
public sealed class ConversionContext
{
    private int _nextNumberingId = 1;
    private uint _nextDocPropertyId = 1;
    private static readonly IReadOnlyDictionary<string, string> EmptyStringMap = new Dictionary<string, string>();

    private readonly Stack<OpenXmlCompositeElement> _containers = new();

    public ConversionContext(
        Body body,
        MainDocumentPart mainPart,
        MapExportContext? mapContext,
        MapImageResult? mapImage,
        ExportLocalizedStrings localized)
    {
        Body = body;
        MainPart = mainPart;
        MapContext = mapContext;
        MapImage = mapImage;
        Localized = localized;
        // A new context starts in portrait until a section break changes it.
        CurrentSectionOrientation = "portrait";
        Warnings = [];
    }

    public Body Body { get; }
    public MainDocumentPart MainPart { get; }
    public MapExportContext? MapContext { get; }
    public MapImageResult? MapImage { get; }
    public ExportLocalizedStrings Localized { get; }

    /// <summary>
    /// Content goes into the innermost pushed container; with nothing pushed it goes straight into
    /// the body.
    /// </summary>
    public OpenXmlCompositeElement CurrentContainer =>
        _containers.Count > 0 ? _containers.Peek() : Body;

    public bool IsInsideTableCell =>
        _containers.Any(container => container is TableCell);

    public void PushContainer(OpenXmlCompositeElement container) => _containers.Push(container);

    /// <summary>
    /// Popping an empty stack is ignored, so an extra pop leaves writing at the body instead of
    /// throwing.
    /// </summary>
    public void PopContainer()
    {
        if (_containers.Count > 0)
        {
            _containers.Pop();
        }
    }

    public string? MapImageRelationshipId { get; set; }

    /// <summary>
    /// Page layout of the template, one entry per section in section order.
    /// Null when there is no template.
    /// </summary>
    public IReadOnlyList<TemplatePageSetup>? TemplateSections { get; init; }

    public bool HasTemplate => TemplateSections is { Count: > 0 };

    /// <summary>The template section the current position of the document is laid out in.</summary>
    public TemplatePageSetup? CurrentTemplateSection =>
        TemplateSections is { Count: > 0 } sections
            ? sections[Math.Min(_templateSectionIndex, sections.Count - 1)]
            : null;

    /// <summary>
    /// This index can run past the last template section. CurrentTemplateSection clamps it, so with
    /// 2 sections an index of 3 reads sections[1].
    /// </summary>
    private int _templateSectionIndex;

    /// <summary>Advances to the next template section.</summary>
    public void AdvanceTemplateSection() => _templateSectionIndex++;

    /// <summary>
    /// Orientation of the section the current position of the document is
    /// laid out in.
    /// </summary>
    public string CurrentSectionOrientation { get; set; }

    /// <summary>
    /// True when the document contains mid-document section breaks.
    /// </summary>
    public bool HasSectionBreaks { get; set; }

    /// <summary>
    /// Custom properties of the node currently being exported.
    /// </summary>
    public IReadOnlyDictionary<string, string>? CurrentNodeProperties { get; set; }

    /// <summary>
    /// Human-readable type of the content element currently being serialized.
    /// </summary>
    public string? CurrentElementLabel { get; set; }

    /// <summary>
    /// Without a map context these fall back to empty collections, never null.
    /// </summary>
    public IReadOnlyCollection<string> RestrictedFieldKeys => MapContext?.RestrictedFieldKeys ?? [];
    public IReadOnlyDictionary<string, string> MapProperties => MapContext?.MapProperties ?? EmptyStringMap;
    public IReadOnlyDictionary<string, string> PropertyNames => MapContext?.PropertyNames ?? EmptyStringMap;
    public List<string> Warnings { get; }

    /// <summary>
    /// Both counters start at 1 and rise by one per call, so ids handed out within one conversion
    /// never repeat.
    /// </summary>
    public int GetNextNumberingId() => _nextNumberingId++;
    public uint GetNextDocPropertyId() => _nextDocPropertyId++;
}

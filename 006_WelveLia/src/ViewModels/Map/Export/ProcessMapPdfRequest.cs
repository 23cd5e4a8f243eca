using System.Text.Json;

namespace WelveLia.ViewModels.Map.Export;

public sealed record ProcessMapPdfRequest
{
    /// <summary>
    /// Required, so System.Text.Json rejects a request body that omits MapId.
    /// </summary>
    public required Guid MapId { get; init; }
    public Guid? BranchId { get; init; }

    public string? JobId { get; init; }

    public bool IncludeChildren { get; init; }
    /// <summary>
    /// Defaults to 1 when omitted. SpecificLevel stays null unless it is sent.
    /// </summary>
    public int LevelChoose { get; init; } = 1;
    public int? SpecificLevel { get; init; }

    public string Orientation { get; init; } = "landscape";
    /// <summary>
    /// Width and Height have no default and read 0 when omitted. Unit defaults to cm.
    /// </summary>
    public double Width { get; init; }
    public double Height { get; init; }
    public string Unit { get; init; } = "cm";
    public int Dpi { get; init; } = 150;

    /// <summary>
    /// Optional flow-settings snapshot captured from the live browser.
    /// If null, backend uses saved settings.
    /// If not null, backend overrides visibility/annotations/flow-route before export.
    /// </summary>
    public JsonElement? FlowSettings { get; init; }

    /// <summary>
    /// Optional process-map prop-on-canvas snapshot captured from the live browser.
    /// If null, backend uses saved settings.
    /// If not null, backend overrides shape properties before export.
    /// </summary>
    public JsonElement? PropsOnCanvasConfig { get; init; }
}

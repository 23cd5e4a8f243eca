/*
 * Immutable set of UI preferences: optional theme and language strings plus boolean switches, each
 * false when omitted.
 */
namespace WelveLia.Models.Requests;

public sealed record SaveUiSettingsRequest
{
    public string? Theme { get; init; }

    public string? Language { get; init; }

    public bool ShowGrid { get; init; }

    public bool SnapToGrid { get; init; }

    public bool Smartlines { get; init; }

    public bool ShowProperties { get; init; }

    public bool AutoSizeElements { get; init; }

    public bool CanvasZoomOnMouseLeft { get; init; }
}

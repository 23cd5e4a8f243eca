/*
 * Per-user interface preferences keyed by a user id of at most 36 characters. They hold an
 * optional theme and language plus editor toggles such as grid display, snapping and auto-sizing.
 */
using System.ComponentModel.DataAnnotations;

namespace WelveLia.Domain.Core.Telemetry.Entities;

public sealed class UserUiSettings {
    [Key]
    [MaxLength(36)]
    public required string UserId { get; init; }

    public string? Theme { get; set; }

    public string? Language { get; set; }

    public bool ShowGrid { get; set; }

    public bool SnapToGrid { get; set; }

    public bool Smartlines { get; set; }

    public bool ShowProperties { get; set; }

    public bool AutoSizeElements { get; set; }

    public bool CanvasZoomOnMouseLeft { get; set; }
}

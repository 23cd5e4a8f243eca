using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

namespace WelveLia.Domain.ProcessModeling.Interfaces;

/// <summary>
/// Represents ephemeral user presence state (cursor, selection, chat).
/// NOT stored in EventEntity — this is transient SignalR state only.
/// </summary>
public record UserPresenceData
{
    /// <summary>
    /// User's stable ID (persists across connections).
    /// Used for isolation checks (don't receive your own presence).
    /// </summary>
    public required string UserId { get; init; }

    /// <summary>
    /// ASP.NET Core SignalR connection ID (ephemeral, changes on reconnect).
    /// </summary>
    public required string ConnectionId { get; init; }

    /// <summary>
    /// User's display name (denormalized for efficient broadcast).
    /// </summary>
    public required string UserName { get; init; }

    /// <summary>
    /// User's color (hex format, e.g., "#FF0000").
    /// </summary>
    public required string UserColor { get; init; }

    /// <summary>
    /// User's avatar URL (optional).
    /// </summary>
    public string? AvatarUrl { get; init; }

    /// <summary>
    /// Cursor position in canvas coordinates.
    /// Null if pointer left the canvas.
    /// </summary>
    public CursorPosition? Cursor { get; init; }

    /// <summary>
    /// Selected node IDs.
    /// </summary>
    public IReadOnlyList<string> SelectedNodeIds { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Selected edge IDs.
    /// </summary>
    public IReadOnlyList<string> SelectedEdgeIds { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Viewport state (pan position + zoom level).
    /// </summary>
    public ViewportState? Viewport { get; init; }

    /// <summary>
    /// Chat message (non-null when user sends a message).
    /// </summary>
    public string? ChatMessage { get; init; }

    /// <summary>
    /// Timestamp of last update (for TTL enforcement).
    /// </summary>
    public DateTimeOffset LastUpdatedAt { get; init; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// UserId, ConnectionId, UserName and UserColor are required, so every object initializer must
    /// set them. LastUpdatedAt defaults to construction time, but a `with` copy keeps the source's
    /// value. An update built with `with` must therefore set LastUpdatedAt again, or TTL checks see
    /// the older time. Selections default to empty lists rather than null.
    /// </summary>
    public UserPresenceData() { }
}

/// <summary>
/// Cursor position in canvas coordinates.
/// </summary>
public record CursorPosition(double X, double Y);

/// <summary>
/// Viewport state (pan + zoom).
/// </summary>
public record ViewportState(double X, double Y, double Zoom);

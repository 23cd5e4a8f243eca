/*
 * Defines the JSON shapes sent back to clients: the outcome of a tracked command batch, and a
 * per-connection presence snapshot with optional cursor and viewport records. The batch outcome is
 * built through two factory methods, and each one decides which optional fields are filled. Fields
 * marked WhenWritingNull are left out of the JSON when null, so a success and a failure serialize
 * to different sets of keys. Presence properties use explicit camelCase names, so the wire names
 * stay fixed if the C# names change.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace WelveLia.ViewModels.ActionHub;

/// <summary>
/// On the success path Success is true and NewVersion and OperationId are set. On the failure path
/// those two stay null and are left out of the JSON.
/// </summary>
public sealed record TrackCommandsResultView
{
    public required bool Success { get; init; }
    public required string RequestId { get; init; }
    public required Guid MapId { get; init; }
    public required Guid BranchId { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long? NewVersion { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Guid? OperationId { get; init; }
    public bool FallbackRequired { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ErrorReason { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyCollection<string>? FailedActionIds { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? FailureMessage { get; init; }
    /// <summary>
    /// Not nullable and not ignored, so it is always written. CreateFailure never sets it, so
    /// failures serialize it as 0.
    /// </summary>
    public long ServerTimestamp { get; init; }

    /// <summary>
    /// A null requestId becomes an empty string, so the required RequestId is never null.
    /// </summary>
    public static TrackCommandsResultView CreateFailure(
        Guid mapId,
        Guid branchId,
        string requestId = null,
        string? errorMessage = null,
        string? failureMessage = null,
        bool fallbackRequired = false) => new()
        {
            Success = false,
            RequestId = requestId ?? string.Empty,
            MapId = mapId,
            BranchId = branchId,
            FallbackRequired = fallbackRequired,
            ErrorReason = errorMessage,
            FailureMessage = failureMessage,
        };

    /// <summary>
    /// FallbackRequired is forced to false. ErrorReason, FailedActionIds and FailureMessage stay
    /// null, so success JSON omits them.
    /// </summary>
    public static TrackCommandsResultView CreateSuccess(
        Guid mapId,
        Guid branchId,
        string requestId,
        long newVersion,
        Guid operationId,
        long serverTimestamp) => new()
        {
            Success = true,
            RequestId = requestId,
            MapId = mapId,
            BranchId = branchId,
            NewVersion = newVersion,
            OperationId = operationId,
            FallbackRequired = false,
            ServerTimestamp = serverTimestamp,
        };
}

public sealed record UserPresenceView
{
    [JsonPropertyName("userId")]
    public required string UserId { get; init; }

    [JsonPropertyName("connectionId")]
    public required string ConnectionId { get; init; }

    [JsonPropertyName("userName")]
    public required string UserName { get; set; }

    [JsonPropertyName("currentUserRole")]
    public WelveLia.Shared.Enums.AccessRole? CurrentUserRole { get; set; }

    [JsonPropertyName("userColor")]
    public required string UserColor { get; init; }

    [JsonPropertyName("avatarUrl")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? AvatarUrl { get; init; }

    [JsonPropertyName("cursor")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public CursorPositionView? Cursor { get; init; }

    [JsonPropertyName("selectedNodeIds")]
    public IReadOnlyList<string> SelectedNodeIds { get; init; } = Array.Empty<string>();

    [JsonPropertyName("selectedEdgeIds")]
    public IReadOnlyList<string> SelectedEdgeIds { get; init; } = Array.Empty<string>();

    [JsonPropertyName("viewport")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ViewportStateView? Viewport { get; init; }

    [JsonPropertyName("lastUpdatedAt")]
    public DateTimeOffset LastUpdatedAt { get; init; }

    [JsonPropertyName("chatMessage")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ChatMessage { get; init; }
}

public sealed record CursorPositionView(
    [property: JsonPropertyName("x")] double X,
    [property: JsonPropertyName("y")] double Y);

/// <summary>
/// Zoom travels with the x and y position, so one view state is a single value.
/// </summary>
public sealed record ViewportStateView(
    [property: JsonPropertyName("x")] double X,
    [property: JsonPropertyName("y")] double Y,
    [property: JsonPropertyName("zoom")] double Zoom);

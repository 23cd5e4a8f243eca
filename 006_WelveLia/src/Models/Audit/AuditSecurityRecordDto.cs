using WelveLia.Domain.Core.Audit.Enums;
using System;
using System.Linq;
using System.Text.Json.Nodes;

namespace WelveLia.Models.Audit;

/// <summary>
/// One entry of the security log as returned to clients; the required members must be set when it
/// is built, and all others default to null.
/// </summary>
public sealed class AuditSecurityRecordDto
{
    /// <summary>
    /// Identifies this record itself, not the user or the affected resource.
    /// </summary>
    public required Guid Id { get; init; }

    /// <summary>
    /// Unique action code (typically an enum member name, e.g., USER_LOGIN)
    /// </summary>
    public required string Action { get; init; }

    /// <summary>
    /// Initiator user id
    /// </summary>
    public required string UserId { get; init; }

    /// <summary>
    /// Initiator username
    /// </summary>
    public required string Username { get; init; }

    /// <summary>
    /// Event timestamp
    /// </summary>
    public required DateTimeOffset Timestamp { get; init; }

    /// <summary>
    /// Event severity (mapped from ImportanceLevel)
    /// </summary>
    public required ImportanceLevel Severity { get; init; }

    /// <summary>
    /// Operation result
    /// </summary>
    public required AuditOperationResult ActionResult { get; init; }


    /// <summary>
    /// Null when the record is not tied to a session or a request.
    /// </summary>
    public Guid? SessionId { get; init; } = null;
    public Guid? RequestId { get; init; } = null;

    /// <summary>
    /// Affected resource type (entity name, module)
    /// </summary>
    public string? Resource { get; init; } = null;

    /// <summary>
    /// Identifier of the affected resource
    /// </summary>
    public string? ResourceId { get; init; } = null;

    /// <summary>
    /// Current state (snapshot)
    /// </summary>
    public JsonObject? CurrentValue { get; init; } = null;

    /// <summary>
    /// Previous state (diff, delta)
    /// </summary>
    public JsonObject? PreviousValue { get; init; } = null;

    /// <summary>
    /// Human-readable description
    /// </summary>
    public string? Message { get; init; } = null;

    /// <summary>
    /// Client IP address
    /// </summary>
    public string? IpAddress { get; init; } = null;

    /// <summary>
    /// Client type/platform
    /// </summary>
    public string? WebClient { get; init; } = null;

    /// <summary>
    /// Additional metadata
    /// </summary>
    public JsonObject? AdditionalPayload { get; init; } = null;
}

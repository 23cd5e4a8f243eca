/*
 * Record describing one map on one branch for System.Text.Json: identity and notation data,
 * breadcrumbs, diagram elements, author timestamps, a projection version and permission flags.
 * Most members are init-only. Approval, settings, author, context and permission members use set,
 * so they can be assigned after construction. Collection members other than CanvasPropertyValues
 * default to empty lists.
 */
using System.Text.Json.Serialization;
using WelveLia.Application.DTOs.Core.Identity;
using WelveLia.Application.DTOs.ProcessModeling.Approval;
using WelveLia.Application.DTOs.ProcessModeling.Notation;
using WelveLia.Domain.ProcessModeling.Enums;
using WelveLia.Shared.Enums;
using WelveLia.ViewModels.Map;

namespace WelveLia.Application.DTOs.ProcessModeling.Map;
public record MapDto
{
    #region Identity & Metadata
    public Guid MapId { get; init; }
    public Guid BranchId { get; init; }
    public string Title { get; init; }
    public string Notation { get; init; }
    public NotationLiteDto NotationDto { get; init; }
    /// <summary>
    /// Level is a byte, so it ranges from 0 to 255, and it is 0 when not given.
    /// </summary>
    public byte Level { get; init; } = 0;
    
    /// <summary>
    /// With WhenWritingNull, a null NotationVariant is left out of the JSON instead of being
    /// written as null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? NotationVariant { get; init; }
    public string? Identifier { get; init; }
    public Guid? ParentId { get; init; }
    #endregion

    #region Hierarchy
    public List<BreadcrumbItemDto> Breadcrumbs { get; init; } = [];
    #endregion

    #region Context & Security
    public ApprovalProcessWithDetailsDto? ApprovalProcess { get; set; }
    public FlowMapSettingsViewModel? Settings { get; set; }
    #endregion

    #region Diagram Elements
    public List<MapNodeDto> Nodes { get; init; } = [];
    public List<MapConnectorDto> Connectors { get; init; } = [];
   
    public List<MapCalloutDto> Callouts { get; init; } = [];
    public List<MapCalloutConnectorDto> CalloutConnectors { get; init; } = [];
    #endregion

    #region Author & Timestamps
    public UserLiteDto CreatedBy { get; set; }
    /// <summary>
    /// The default is evaluated when each instance is created, so an unset CreatedAt holds the
    /// construction moment in UTC.
    /// </summary>
    public DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.UtcNow;
    public DateTimeOffset LastUpdatedAt { get; init; }
    #endregion

    #region Synchronization
    public long ProjectionVersion { get; init; }
    public bool HasPendingHotLayerEvents { get; init; }

    // ── Permissions ─────────────────────────────────────────────────
    public bool IsAllowToEdit { get; set; }
    public bool HasFullEditAccess { get; set; }
    public bool IsAllowToEditApproval { get; set; }
    public bool IsAllowToApprove { get; set; }
    public bool IsAllowToAddReferenceProcesses { get; set; }
    public bool CanTakeToEditing { get; set; }
    public bool IsLatestDraftBranch { get; set; }
    public bool IsDraftBranch { get; set; }

    public MapContextDto? Context { get; set; }
    #endregion
    #region Canvas Property Values
    /// <summary>
    /// Omitted from JSON output when null, and unlike the diagram lists it has no empty default.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<CanvasPropertyValueDto>? CanvasPropertyValues { get; init; }
    #endregion
}

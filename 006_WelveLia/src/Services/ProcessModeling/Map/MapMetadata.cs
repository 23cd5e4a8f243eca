/*
 * Immutable record of a process map's identity, title, level, notation and approval details.
 */
using WelveLia.Shared.Enums;

namespace WelveLia.Services.ProcessModeling.Map;

/// <summary>
/// Unless set, new instances start as Draft with no approval date or notation variant.
/// </summary>
internal record MapMetadata(Guid MapId, string Title, byte Level, string Notation, DateTime CreatedOn, string Identifier,
    ApprovalState ApprovalStatus = ApprovalState.Draft, DateTime? ApproveDate = null, string? NotationVariant = null);

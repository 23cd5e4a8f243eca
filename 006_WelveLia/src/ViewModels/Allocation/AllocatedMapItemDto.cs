/*
 * Describes one map for allocation views, taking Id and Title from IdTitleDto<Guid>.
 */
using System.Text.Json.Serialization;
using WelveLia.Shared.Models;

namespace WelveLia.ViewModels.Allocation;

/// <summary>
/// Level is a byte, so it holds 0–255; ParentId and ProcessNumber are dropped from JSON output when
/// null.
/// </summary>
public record AllocatedMapItemDto(
    Guid Id,
    string Title,
    byte Level,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    Guid? ParentId = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? ProcessNumber = null)
    : IdTitleDto<Guid>(Id, Title);

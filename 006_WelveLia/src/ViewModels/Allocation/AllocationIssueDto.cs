/*
 * Reports one allocation problem for an org unit, optionally tied to a map.
 */
using System.Text.Json.Serialization;
using WelveLia.Shared.DTOs.ProcessModeling.Properties.OrgStructure;

namespace WelveLia.ViewModels.Allocation;

/// <summary>
/// IssueType and IssueCode are written to JSON as enum member names, not numbers; Map is left out
/// of JSON entirely when null.
/// </summary>
public record AllocationIssueDto(
    [property: JsonConverter(typeof(JsonStringEnumConverter))]
    AllocationIssueType IssueType,
    [property: JsonConverter(typeof(JsonStringEnumConverter))]
    AllocationIssueCode IssueCode,
    OrgStructurePropertyDto OrgUnit,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    AllocatedMapItemDto? Map = null);

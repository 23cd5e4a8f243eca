/*
 * Positional record for one map history event, with its branch, optional version number,
 * completion time, user and event data.
 */
using System.Text.Json.Serialization;

namespace WelveLia.Application.DTOs.ProcessModeling.Map;

public record MapActivityHistoryDto(Guid EventId, Guid BranchId, int? VersionNumber, DateTime CompletedDate, string UserId, string? UserDisplayName, MapActivityHistoryDomainEventInfoDto EventData)
{
    /// <summary>
    /// The positional parameter is redeclared so System.Text.Json omits the property when it is
    /// null instead of writing null; UserDisplayName below works the same way.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? VersionNumber { get; init; } = VersionNumber;
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? UserDisplayName { get; init; } = UserDisplayName;
}

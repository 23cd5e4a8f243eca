/*
 * Describes one raw resource seen in a source system, with its occurrence count and first and last
 * sighting times. It also holds nullable fields for a suggested employee match.
 */
namespace WelveLia.ApiControllers.Identity.Dto;

public sealed record UnmappedResourceResponse(
    Guid Id,
    string SourceSystem,
    string SourceContextKey,
    string RawResource,
    long Occurrences,
    DateTimeOffset FirstSeenAt,
    DateTimeOffset LastSeenAt,
    string? SuggestedEmployeeRowId,
    float? SuggestedConfidence,
    string? SuggestedMethod,
    string? SuggestedEmployeeDisplayName,
    string? SuggestedEmployeeDepartment);

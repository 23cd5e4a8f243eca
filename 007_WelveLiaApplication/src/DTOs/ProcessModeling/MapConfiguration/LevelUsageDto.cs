/*
 * Pairs a Guid id with a branch id, plus an optional title and identifier that System.Text.Json
 * leaves out when null.
 */
using System.Text.Json.Serialization;

namespace WelveLia.Application.DTOs.ProcessModeling.MapConfiguration;

public record LevelUsageDto(Guid Id, Guid BranchId, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? Title = null, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? Identifier = null);

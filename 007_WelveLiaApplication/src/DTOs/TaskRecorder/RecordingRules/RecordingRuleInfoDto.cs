/*
 * Holds the same rule fields as the detail DTO, with the type also written to JSON by name.
 */
using System.Text.Json.Serialization;
using WelveLia.Domain.TaskMining.Entities;
using WelveLia.Shared.Models;

namespace WelveLia.Application.DTOs.TaskRecorder.RecordingRules;

public record RecordingRuleInfoDto(
    Guid Id,
    bool Enable,
    string Name,
    [property: JsonConverter(typeof(JsonStringEnumConverter))]
    RecordingRuleType Type,
    string Description,
    DateTime CreatedAt,
    List<PolicyFilter> RecorderFilters,
    Dictionary<string, string[]> Prohibitions);

/*
 * Describes one recording rule in full: its type is written to JSON as the enum name, and each
 * prohibition keeps its exception records.
 */
using System.Text.Json.Serialization;
using WelveLia.Domain.TaskMining.Entities;
using WelveLia.Shared.Models;

namespace WelveLia.Application.DTOs.TaskRecorder.RecordingRules;

public record RecordingRuleDetailDto(
    Guid Id,
    bool Enable,
    string Name,
    [property: JsonConverter(typeof(JsonStringEnumConverter))]
    RecordingRuleType Type,
    string Description,
    DateTime CreatedAt,
    List<PolicyFilter> RecorderFilters,
    List<RecordingProhibitionDto> Prohibitions);

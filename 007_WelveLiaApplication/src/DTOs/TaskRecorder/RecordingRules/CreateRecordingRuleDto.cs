/*
 * Describes a new recording rule with its enable flag, name, filters and prohibitions; a null
 * Description is omitted when serialized.
 */
using WelveLia.Shared.Models;
using System.Text.Json.Serialization;

namespace WelveLia.Application.DTOs.TaskRecorder.RecordingRules;

public record CreateRecordingRuleDto(bool Enable, string Name, List<PolicyFilter> RecorderFilters, List<RecordingProhibitionDto> Prohibitions, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string Description = null);

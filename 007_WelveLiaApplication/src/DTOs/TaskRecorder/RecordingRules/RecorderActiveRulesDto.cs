/*
 * Lists a recorder's active rules as id–name pairs, with their recording prohibitions.
 */
namespace WelveLia.Application.DTOs.TaskRecorder.RecordingRules;

public record RecorderActiveRulesDto (List<ActiveRuleItemDto> ActiveRules, List<RecordingProhibitionDto> Prohibitions);

public record ActiveRuleItemDto (Guid Id, string Name);

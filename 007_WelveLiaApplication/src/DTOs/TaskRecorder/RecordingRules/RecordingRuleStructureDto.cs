/*
 * Wraps a list of mode permission DTOs as one record.
 */
namespace WelveLia.Application.DTOs.TaskRecorder.RecordingRules;

public record RecordingRuleStructureDto(List<ModePermissionDto> ModePermissions);

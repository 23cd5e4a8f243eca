namespace WelveLia.Application.DTOs.TaskRecorder.RecordingRules;

/// <summary>
/// Represents the modes of the Task Recorder and their permissions (+ exceptions if any).
/// </summary>
public record ModePermissionDto(
    int DisplayOrder,
    string Title,
    List<ProhibitionKeyWithDisplayNameDto> Permissions);

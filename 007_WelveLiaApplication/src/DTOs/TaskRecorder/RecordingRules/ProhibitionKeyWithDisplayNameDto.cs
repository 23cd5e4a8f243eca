namespace WelveLia.Application.DTOs.TaskRecorder.RecordingRules;

/// <summary>
/// Represents combined Title and PermissionKey. Used for displaying Title.
/// </summary>
public record ProhibitionKeyWithDisplayNameDto(string Title, string PermissionKey, bool HasExceptions);

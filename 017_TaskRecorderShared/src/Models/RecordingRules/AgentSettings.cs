namespace TaskRecorder.Shared.Models.RecordingRules;

/// <summary>
/// Immutable flags; records compare by value, so equal flag sets are equal.
/// </summary>
public record AgentSettings(bool RequiringAdminRightsForExit, bool ShowNotification, bool UsingWebExtension, bool UsingSapProvider);

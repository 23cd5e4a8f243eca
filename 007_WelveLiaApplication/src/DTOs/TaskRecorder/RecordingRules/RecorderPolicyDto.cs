/*
 * A versioned recorder policy: restrictions nested under two string keys, plus recorder settings.
 */
using System.Text.Json.Serialization;

namespace WelveLia.Application.DTOs.TaskRecorder.RecordingRules;

public record RecorderPolicyDto(int Version, Dictionary<string, Dictionary<string, RecordingRestrictionDto>> Restrictions, RecorderSettingsDto RecorderSettings);

/*
 * Names a process seen in events and flags URLs, with Domain null when omitted.
 */
namespace WelveLia.DTOs.TaskRecorder;

public sealed record ProcessNameFromEventsDto(
    string ProcessName,
    bool IsUrl,
    string? Domain = null
);

/*
 * Positional record pairing a process name with a description.
 */
namespace WelveLia.ViewModels.TaskRecorder;

public record ProjectSystemDto(
    string ProcessName,
    string Description
    );

namespace WelveLia.Domain.TaskRecorder.Enums;

/// <summary>
/// Тип первоисточника кандидата в автоматизацию.
/// </summary>
public enum AutomationCandidateSourceKind
{
    /// <summary>
    /// Process is 0, so an unset kind reads as Process.
    /// </summary>
    Process = 0,
    Operation = 1
}

namespace TaskRecorder.Shared.Models.RecordingRules;

public sealed class RecordingRule
{
    public bool Enabled { get; set; }

    /// <summary>
    /// Lookups ignore case, so "Notepad" and "notepad" match the same entry.
    /// </summary>
    public HashSet<string> ExcludedProcessNames { get; init; } = new(StringComparer.OrdinalIgnoreCase);
}

/*
 * Generic record pairing recorder items with total and data-issue counts.
 */
namespace WelveLia.ViewModels.TaskRecorder
{
    public record TaskRecorderListResult<T>(
        IReadOnlyList<T> Recorders,
        int Total,
        int WithDataIssuesCount = 0);
}

/*
 * Processes the file at a path into a string result. The cancellation token has no default, so
 * callers must pass one.
 */
namespace WelveLia.Infrastructure.Ai.Interfases
{
    public interface IFileProcessor
    {
        Task<string> ProcessFileAsync(string filePath,CancellationToken ct);
    }
}

/*
 * Converts a file, given by its path, into Markdown text, and reports for any path whether it can
 * do so.
 */
namespace WelveLia.Infrastructure.Ai.Interfases
{
    public interface IDocumentToMarkdownConverter
    {
        Task<string> ConvertToMarkdownAsync(string filePath, CancellationToken ct = default);
        bool CanConvert(string filePath);
    }
}

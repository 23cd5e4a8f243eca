namespace WelveLia.Infrastructure.Ai.Services.ImageExtraction;

/// <summary>
/// ExtractSourceAsync returns images exactly as stored in the file; ExtractAsync makes no such
/// promise, so results may differ.
/// </summary>
public interface IDocumentImageExtractor
{
    /// <summary>
    /// Извлекает встроенные изображения диаграмм из документа в том виде, в котором они
    /// сохранены в файле.
    /// </summary>
    Task<IReadOnlyList<DiagramImage>> ExtractSourceAsync(
        byte[] fileBytes, string fileName, CancellationToken ct = default);

    /// <summary>
    /// Извлекает изображения диаграмм из документа.
    /// </summary>
    Task<IReadOnlyList<DiagramImage>> ExtractAsync(
        byte[] fileBytes, string fileName, CancellationToken ct = default);
}

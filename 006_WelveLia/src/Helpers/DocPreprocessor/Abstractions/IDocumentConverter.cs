namespace WelveLia.Helpers.DocPreprocessor.Abstractions;

using System.IO;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Конвертер документа в Markdown.
/// Одна реализация — один mime-type / расширение.
/// </summary>
public interface IDocumentConverter
{
    /// <summary>
    /// Конвертировать содержимое документа в Markdown-текст.
    /// </summary>
    /// <param name="content">Поток с содержимым документа (DOCX/XLSX/PDF/RTF и т.д.).</param>
    /// <param name="fileName">Имя файла — нужно конвертерам, которым важен формат по расширению.</param>
    /// <param name="ct">Токен отмены.</param>
    Task<MarkdownResult> ConvertAsync(
        Stream content,
        string fileName,
        CancellationToken ct = default);

    /// <summary>
    /// Способен ли конвертер обработать файл с таким MIME-типом или расширением.
    /// </summary>
    bool CanHandle(string contentTypeOrExtension);
}

/*
 * Chooses the first registered converter that accepts the given MIME type or extension and hands
 * it the stream and file name. If none accepts that value, it tries again with the extension of
 * the file name. With no match on either, it throws InvalidOperationException.
 */
using WelveLia.Helpers.DocPreprocessor.Abstractions;

namespace WelveLia.Helpers.DocPreprocessor.Converters;

public sealed class MarkdownConversionService
{
    /// <summary>
    /// Copied to a list so that the injected sequence is enumerated once, and converters are tried
    /// in registration order.
    /// </summary>
    private readonly IReadOnlyList<IDocumentConverter> _converters;

    public MarkdownConversionService(
        IEnumerable<IDocumentConverter> converters) =>
        _converters = converters.ToList();

    public async Task<MarkdownResult> ConvertAsync(
        Stream content,
        string fileName,
        string mimeOrExt,
        CancellationToken ct = default)
    {
        var converter =
            _converters.FirstOrDefault(c => c.CanHandle(mimeOrExt))
            ?? _converters.FirstOrDefault(c => fileName != null && c.CanHandle(Path.GetExtension(fileName)))
            ?? throw new InvalidOperationException($"No converter for '{mimeOrExt}'");

        var result = await converter.ConvertAsync(content, fileName, ct);

        return result;
    }
}

namespace WelveLia.AI.Services.Ingestion;

/// <summary>
/// Single source of truth for the file formats the event-log ingestion accepts.
/// </summary>
public static class EventLogFormats
{
    /// <summary>
    /// The sets use ordinal comparison, so entries must stay lower-case to match Extension().
    /// </summary>
    private static readonly HashSet<string> CsvExtensions = [".csv"];
    private static readonly HashSet<string> ExcelExtensions = [".xlsx", ".xls"];

    /// <summary>Lower-cased file extension including the leading dot; empty when none.</summary>
    public static string Extension(string? fileName) =>
        string.IsNullOrEmpty(fileName)
            ? string.Empty
            : Path.GetExtension(fileName).ToLowerInvariant();

    public static bool IsSupported(string? fileName)
    {
        var ext = Extension(fileName);
        // Must accept exactly what Resolve maps; both read the same two sets.
        return CsvExtensions.Contains(ext) || ExcelExtensions.Contains(ext);
    }

    /// <summary>The parser for <paramref name="fileName"/>, or <c>null</c> when unsupported.</summary>
    public static IEventLogParser? Resolve(string? fileName, EventLogCsvParser csvParser, EventLogExcelParser excelParser)
    {
        var ext = Extension(fileName);
        if (CsvExtensions.Contains(ext)) return csvParser;
        if (ExcelExtensions.Contains(ext)) return excelParser;
        return null;
    }

    /// <inheritdoc cref="Resolve"/>
    /// <exception cref="UnsupportedFileFormatException">The format is not supported.</exception>
    public static IEventLogParser ResolveOrThrow(string? fileName, EventLogCsvParser csvParser, EventLogExcelParser excelParser) =>
        Resolve(fileName, csvParser, excelParser)
        ?? throw new UnsupportedFileFormatException(Extension(fileName));
}

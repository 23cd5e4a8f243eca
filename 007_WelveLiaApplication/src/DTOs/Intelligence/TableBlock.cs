/*
 * Records for an AI block that holds a table: column definitions, rows as key-to-JSON
 * dictionaries, and settings for display and download.
 */
using System.Text.Json;

namespace WelveLia.Application.DTOs.Intelligence;

public sealed record TableBlock : AiBlock
{
    public required IReadOnlyList<TableColumn> Columns { get; init; }

    public required IReadOnlyList<Dictionary<string, JsonElement>> Rows { get; init; }

    /// <summary>
    /// Defaults to 5 when not set; this record does not trim Rows to that count.
    /// </summary>
    public int MaxRows { get; init; } = 5;

    public bool Downloadable { get; init; }

    public string? DownloadFilename { get; init; }

    public string? CsvFormatHint { get; init; }
}

public sealed record TableColumn
{
    public required string Key { get; init; }

    public required string Title { get; init; }

    public int? Width { get; init; }
}

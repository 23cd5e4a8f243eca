/*
 * Streams a zip archive into a caller-owned stream: each metrics source becomes one entry, and a
 * JSON manifest of the sources that failed is added at the end. WriteSourcesAsync passes every
 * source through WriteEntryAsync, which records a failure in the shared list instead of stopping
 * the export, while cancellation still propagates. FinishAsync must run after all entries, since
 * it writes the manifest and then the zip central directory. Disposing leaves the destination
 * stream open.
 */
using ICSharpCode.SharpZipLib.Zip;
using Microsoft.Extensions.Logging;

using WelveLia.Services.Interfaces.Telemetry;

namespace WelveLia.Services.Telemetry;

/// <summary>
/// Zip-поток выгрузки метрик: под каждый источник — свой entry,
/// + манифест со списком упавших источников.
/// </summary>
internal sealed class AnalyticMetricsArchiveWriter : IAsyncDisposable
{
    private Microsoft.Extensions.Logging.ILogger _logger;
    private const string ManifestEntryName = "export_manifest.json";
    private static readonly System.Text.Json.JsonSerializerOptions ManifestOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.SnakeCaseLower,
    };

    private readonly ZipOutputStream _archive;
    private readonly List<SourceFailure> _failures;

    public AnalyticMetricsArchiveWriter(Stream destination, Microsoft.Extensions.Logging.ILogger logger)
    {
        _logger = logger;
        _archive = new ZipOutputStream(destination);
        _archive.IsStreamOwner = false; // dispose не закрывает поток назначения
        _failures = [];
    }

    /// <summary>
    /// Returns a copy, so callers can't alter the list the manifest is built from.
    /// </summary>
    public SourceFailure[] Failures => _failures.ToArray();

    public async Task WriteSourcesAsync(
        IEnumerable<IAnalyticMetricsSource> sources, CancellationToken cancelToken)
    {
        // The entry name replaces the last extension of the source name: name "cpu.v1" with
        // extension "csv" gives "cpu.csv".
        foreach (var source in sources)
            await WriteEntryAsync(source.Name, Path.ChangeExtension(source.Name, source.Extension),
                source.LoadMetrics, cancelToken);
    }

    /// <summary>
    /// Отказавший источник пропускается с записью в манифест: уже открытый entry
    /// закрывается до следующего.
    /// </summary>
    public async Task WriteEntryAsync(string sourceName, string entryName,
        Func<Stream, CancellationToken, ValueTask> write, CancellationToken cancelToken)
    {
        // Tells the catch whether an entry was started. If PutNextEntryAsync itself fails there is
        // nothing to close. If the write delegate fails, the half-written entry is closed, keeping
        // the bytes already written, so the next PutNextEntryAsync can start.
        var entryOpened = false;
        try
        {
            await _archive.PutNextEntryAsync(new ZipEntry(entryName), cancelToken);
            entryOpened = true;
            await write(_archive, cancelToken);
            await _archive.CloseEntryAsync(cancelToken);
        }
        catch (OperationCanceledException)
        {
            throw; // Отмену не глотаем
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "Источник метрик '{Source}' упал — пропускаю, выгрузка продолжается", sourceName);
            _failures.Add(new SourceFailure(sourceName, exception.Message));
            if (entryOpened)
                await _archive.CloseEntryAsync(cancelToken);
        }
    }

    public async Task FinishAsync(CancellationToken cancelToken)
    {
        await _archive.PutNextEntryAsync(new ZipEntry(ManifestEntryName), cancelToken);
        // With the snake_case policy the manifest reads
        // {"failed_sources":[{"source":"cpu","error":"..."}]}. It is written even when nothing
        // failed, as an empty array.
        await System.Text.Json.JsonSerializer.SerializeAsync(_archive, new { FailedSources = _failures }, ManifestOptions, cancelToken);
        await _archive.CloseEntryAsync(cancelToken);
        await _archive.FinishAsync(cancelToken); // Центральный каталог
    }

    public ValueTask DisposeAsync() => _archive.DisposeAsync();

    internal sealed record SourceFailure(string Source, string Error);
}

/*
 * One file in file storage: its identifier, whether it has a display name, an optional type, its
 * size and its upload time.
 */
namespace WelveLia.Services.Telemetry.Sources.Statistic.Schema;

public readonly struct FileMetrics
{
    public required string FileId { get; init; }
    public required bool HasDisplayName { get; init; }
    public required string? FileType { get; init; }
    public required long Size { get; init; }
    public required DateTime UploadDate { get; init; }
}

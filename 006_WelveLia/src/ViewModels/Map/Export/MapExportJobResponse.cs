/*
 * Immutable, value-equal result of starting a map export job: job id and download token.
 */
namespace WelveLia.ViewModels.Map.Export;

public record MapExportJobResponse(Guid JobId, string DownloadToken);

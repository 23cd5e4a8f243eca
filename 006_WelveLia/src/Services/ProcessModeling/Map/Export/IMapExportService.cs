/*
 * Export runs in three steps: a synchronous call that prepares data and returns a job response, an
 * async Export that runs a given job, and a download looked up by a string token.
 */
using System.Security.Claims;
using System.Threading;
using WelveLia.Common.Interfaces;
using WelveLia.ViewModels.Map.Export;
using System.Threading.Tasks;

namespace WelveLia.Services.ProcessModeling.Map.Export;

/// <summary>
/// Contains all methods related for Export .pmm file
/// </summary>
public interface IMapExportService : IScopedService
{
    MapExportJobResponse PrepareDataAndStartExport(MapExportRequest request, ClaimsPrincipal user, CancellationToken cancellationToken = default);

    Task Export(ExportMapPmmJob job, CancellationToken cancellationToken);

    PmmExportFile DownloadMap(string token);
}

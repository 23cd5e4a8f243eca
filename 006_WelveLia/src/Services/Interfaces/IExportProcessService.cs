/*
 * Declares map exports: an image export from a request alone, and screenshot and PDF exports that
 * also take a JWT string, the acting user and a cancellation token.
 */
using WelveLia.ChromiumCore.Models;
using WelveLia.Common.Interfaces;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.ViewModels.Map.Export;

namespace WelveLia.Services.Interfaces;

public interface IExportProcessService : IScopedService
{
    Task ExportAsImage(ExportProcessRequest request);
    Task<ProcessMapScreenshotResult> TakeProcessMapScreenshotAsync(ProcessMapScreenshotRequest request, string jwtToken, UserDto user, CancellationToken cancellationToken);
    Task<ProcessMapPdfResult> ExportProcessMapToPdfAsync(ProcessMapPdfRequest request, string jwtToken, UserDto user, CancellationToken cancellationToken);
}

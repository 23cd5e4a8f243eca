/*
 * Declares exporting a configuration model for a ClaimsPrincipal as a cancellable byte array
 * result.
 */
using WelveLia.Common.Interfaces;
using WelveLia.ViewModels.Map.Export;
using System.Security.Claims;

namespace WelveLia.Services.Interfaces;

public interface IPSModelService : IScopedService
{
    Task<byte[]> ExportConfiguration(ConfigurationExportViewModel exportModel, ClaimsPrincipal user, CancellationToken cancellationToken);
}

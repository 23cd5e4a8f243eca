using System.Threading;
using System.Threading.Tasks;
using WelveLia.Application.DTOs.ProcessModeling.Versioning;
using WelveLia.Domain.ProcessModeling.Aggregates;
using WelveLia.Services.ProcessModeling.Map.Export;

namespace WelveLia.Services.ProcessModeling.Map;

/// <summary>
/// Works on an already loaded MapAggregate. IMapApplicationService.ApplyPropertyActualizationAsync
/// takes this service as an argument.
/// </summary>
public interface IPropertyActualizationService
{
    // Compares NodePropertyStates with SelectedTemplateIDs snapshots and returns commands to reconcile differences
    Task<int> ApplyActualizationAsync(
        MapAggregate map,
        PropertyActualizationData actualizationData,
        CancellationToken cancellationToken = default);
}

using WelveLia.Application.DTOs.AiWizard;
using WelveLia.Application.DTOs.ProcessModeling.Map;

namespace WelveLia.AI.Services;

/// <summary>Lays out an abstract process map in its notation's styles.</summary>
public interface IProcessMapLayoutService
{
    Task<MapDto> ApplyLayoutAsync(ProcessMapDto processMap, CancellationToken ct = default);
}

using WelveLia.Application.DTOs.AiWizard;
using WelveLia.Application.DTOs.ProcessModeling.Map;

namespace WelveLia.AI.Services;

/// <summary>Applies the notation's autolayout to a process map (ProcessMapLayoutService in 006).</summary>
public interface IProcessMapLayoutService
{
    Task<MapDto> ApplyLayoutAsync(ProcessMapDto processMap, CancellationToken ct = default);
}

/*
 * Contract for building a process map from a description, through a plain entry point or a
 * document entry point, in a given notation and language, and for laying out a ProcessMapDto into
 * a MapDto.
 */
using WelveLia.AI.Models;
using WelveLia.Application.DTOs.AiWizard;
using WelveLia.Application.DTOs.ProcessModeling.Map;

namespace WelveLia.AI.Services.MapGeneration;

public interface IProcessMapGenerator
{
    Task<ProcessMapCreationResult> BuildGraphAsync(string description, string notation, string language, CancellationToken cancellationToken);
    Task<ProcessMapCreationResult> BuildGraphFromDocumentAsync(string description, string notation, string language, CancellationToken cancellationToken);
    Task<MapDto> LayoutAsync(ProcessMapDto map, CancellationToken cancellationToken);
}

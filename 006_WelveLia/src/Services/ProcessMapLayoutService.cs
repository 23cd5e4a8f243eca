/*
 * Lays out a process map for its notation. It loads that notation's element styles and connector
 * definitions from the database, gets a notation-specific layout strategy from the factory,
 * normalizes the map's identifiers and runs the strategy. A result is returned only if it has at
 * least one node. Any exception is logged with the notation and rethrown unchanged.
 */
using Microsoft.EntityFrameworkCore;
using WelveLia.AI.Services;
using WelveLia.Application.DTOs.AiWizard;
using WelveLia.Application.DTOs.ProcessModeling.Map;
using WelveLia.Domain.ProcessModeling.Entities.Configuration;
using WelveLia.Infrastructure.Ai.Models.Layout;
using WelveLia.Infrastructure.Ai.Services.Layout;
using WelveLia.Infrastructure.Persistence.Context;

namespace WelveLia.Services;

/// <summary>
/// Сервис для применения Autolayout к карте процесса через Strategy Pattern
/// </summary>
public class ProcessMapLayoutService(
    NotationLayoutStrategyFactory layoutStrategyFactory,
    PSDatabaseContext dbContext,
    ILogger<ProcessMapLayoutService> logger)
    : IProcessMapLayoutService
{
    /// <summary>
    /// Применяет нотацию-специфичный autolayout к карте процесса
    /// </summary>
    public async Task<MapDto> ApplyLayoutAsync(ProcessMapDto processMap, CancellationToken ct = default)
    {
        try
        {
            // The lookup below matches names case-insensitively through ToLower, throws
            // InvalidOperationException when no notation matches, and throws from SingleOrDefault
            // when more than one does.
            logger.LogInformation("Applying autolayout to process map. Notation={Notation}", processMap.Notation);
            
            // Загружаем описание стилей нотации
            var notationEntity = await dbContext.Notations
                .Include(x => x.NotationElements).ThenInclude(element => element.Styles)
                .Include(x => x.NotationConnectors).ThenInclude(connector => connector.Style)
                .SingleOrDefaultAsync(x => x.Name.ToLower() == processMap.Notation.ToLower(), ct)
                ?? throw new InvalidOperationException($"Notation '{processMap.Notation}' is not configured.");

            // Keyed by element name, so duplicate names within one notation make ToDictionary
            // throw, which the catch logs and rethrows.
            var elementStyles = notationEntity.NotationElements
                .ToDictionary(
                    element => element.Name,
                    element => (element.Id, element.Styles));

            // Создаём конкретную стратегию layout'а для нотации
            var layoutStrategy = layoutStrategyFactory.Create(processMap.Notation);

            // Cancellation is checked before normalization and again after layout, so a cancelled
            // request never returns a result.
            ct.ThrowIfCancellationRequested();
            ProcessMapLayoutIdentifiers.Normalize(processMap);
            
            // Connectors are spread into a new collection, and the config sets only
            // RequireVerifiedLayout, taken from the map.
            var result = await layoutStrategy.ApplyLayoutAsync(
                processMap,
                elementStyles,
                [.. notationEntity.NotationConnectors],
                new BpmnLayoutConfig
                {
                    RequireVerifiedLayout = processMap.RequireVerifiedLayout
                },
                ct);
            ct.ThrowIfCancellationRequested();

            // A layout without nodes counts as a failure rather than a valid empty result.
            if (result.Nodes.Count == 0)
            {
                throw new InvalidOperationException("Layout produced an empty map.");
            }

            logger.LogInformation(
                "Autolayout applied successfully. Nodes: {Nodes}, Connectors: {Connectors}",
                result.Nodes.Count,
                result.Connectors.Count);

            return result;
        }
        catch (Exception ex)
        {
            logger.LogError(
                ex,
                "Failed to apply layout to process map. Notation={Notation}",
                processMap.Notation);
            // A bare throw keeps the original exception and stack trace; cancellation exceptions
            // are also logged here as errors.
            throw;
        }
    }
}

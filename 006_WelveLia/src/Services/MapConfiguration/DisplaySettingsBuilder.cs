/*
 * Turns the flat entity dictionaries that the display-settings service returns for a user into
 * lookup tables for the palette and forms UI. BuildAsync fetches the entities once. It groups
 * notation elements by notation and then by name, and indexes node templates by a composite
 * notation-level-name key. It also keys levels by their number and groups connectors by notation,
 * passing the remaining collections through unchanged.
 */
using Mapster;
using WelveLia.Application.DTOs.ProcessModeling.MapConfiguration;
using WelveLia.Common.Interfaces;
using WelveLia.Services.Interfaces;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.ViewModels.Map;
using System.Text.Json;

namespace WelveLia.Services.MapConfiguration;

/// <summary>
/// SRP: Отвечает ТОЛЬКО за построение конфигурации для UI палитры и форм
/// Получает данные из IDisplaySettingsService и переупаковывает их.
/// </summary>
public sealed class DisplaySettingsBuilder : IDisplaySettingsBuilder, IScopedService
{
    private readonly IDisplaySettingsService _displaySettingsService;

    public DisplaySettingsBuilder(IDisplaySettingsService displaySettingsService)
    {
        _displaySettingsService = displaySettingsService;
    }

    /// <summary>
    /// Формирует полную оптимизированную структуру настроек для фронтенда
    /// </summary>
    public async Task<OptimizedDisplaySettingsDto> BuildAsync(UserDto user, CancellationToken cancellationToken = default)
    {
        // 1. Получаем базовые плоские данные из сервиса
        var matrixModel = await _displaySettingsService.GetAllEntities(user, cancellationToken);
        // Every index below comes from this one snapshot, so they agree with each other within a
        // call. Elements without a NotationId are left out of the grouped table but still appear
        // in the Id-to-name index. Two elements with the same name in one notation make the inner
        // ToDictionary throw ArgumentException.
        var entities = matrixModel.Entities;

        // 2. Группируем элементы нотаций по нотации
        // <NotationId, <Name, NotationElementDTO>>
        var notationElements = entities.NotationElements.Values
            .Where(e => e.NotationId.HasValue)
            .GroupBy(e => e.NotationId!.Value)
            .ToDictionary(
                g => g.Key,
                g => g.ToDictionary(e => e.Name, e => e) // Ключ внутри нотации = оригинальное имя
            );

        // Индекс: Id элемента нотации -> имя элемента
        var notationElementIdToType = entities.NotationElements
            .ToDictionary(kvp => kvp.Key, kvp => kvp.Value.Name);

        // 3. Индексируем шаблоны узлов
        var nodeTemplatesByKey = BuildNodeTemplateIndex(entities.NodeTemplates, entities.Levels, entities.NotationElements);

        // 4. Уровни по номеру и соответствие Id уровня его номеру
        var levels = entities.Levels.Values.ToDictionary(l => l.LevelNumber, l => l);
        // Levels above are keyed by LevelNumber, so two levels sharing a number make ToDictionary
        // throw. This map keeps the Id-keyed view for resolving LevelId references.
        var levelIdToNumber = entities.Levels.ToDictionary(kvp => kvp.Key, kvp => kvp.Value.LevelNumber);

        // Connectors are grouped into lists, so several connectors per notation are all kept, in
        // their source order.
        var connectorsByNotation = entities.NotationConnectors
            .GroupBy(c => c.NotationId)
            .ToDictionary(g => g.Key, g => g.ToList());

        // NodeTemplatesById is the service's own Id-keyed dictionary, giving the UI both Id and
        // composite-key access to templates.
        return new OptimizedDisplaySettingsDto
        {
            NotationElements = notationElements,
            NotationElementIdToType = notationElementIdToType,
            NodeTemplates = nodeTemplatesByKey,
            NodeTemplatesById = entities.NodeTemplates,
            Levels = levels,
            LevelIdToNumber = levelIdToNumber,
            Properties = entities.Properties,
            PropertyTemplateGroups = entities.PropertyTemplateGroups,
            Notations = entities.Notations,
            Markers = entities.Markers,
            ConnectorsByNotation = connectorsByNotation
        };
    }

    private static Dictionary<string, NodeTemplateDTO> BuildNodeTemplateIndex(
        Dictionary<int, NodeTemplateDTO> nodeTemplates,
        Dictionary<int, LevelDTO> levels,
        Dictionary<int, NotationElementDTO> notationElements)
    {
        var index = new Dictionary<string, NodeTemplateDTO>();
        var levelIdToNumber = levels.ToDictionary(kvp => kvp.Key, kvp => kvp.Value.LevelNumber);

        foreach (var template in nodeTemplates.Values)
        {
            // Templates with no notation element, or whose element Id is absent from the element
            // dictionary, are skipped.
            if (!template.NotationElementId.HasValue || 
                !notationElements.TryGetValue(template.NotationElementId.Value, out var ne))
                continue;

            // A template is also skipped when its element has no notation, it has no level, or its
            // level Id is unknown, because all three key parts are required.
            if (!ne.NotationId.HasValue || !template.LevelId.HasValue || 
                !levelIdToNumber.TryGetValue(template.LevelId.Value, out var levelNumber))
                continue;

            // For notation 3, level number 2 and element name Task, the key is "3:2:Task".
            var key = $"{ne.NotationId}:{levelNumber}:{ne.Name}";
            // TryAdd keeps the first template met for a key and drops later ones, following the
            // template dictionary's enumeration order.
            index.TryAdd(key, template);
        }

        return index;
    }
}

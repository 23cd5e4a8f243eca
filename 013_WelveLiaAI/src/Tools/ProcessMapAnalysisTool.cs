/*
 * Exposes read-only queries over process maps as functions a language model can call. Each call
 * fetches map data through the injected process map service and returns a text result. The calls
 * are meant as stages: a summary sized by element type, then filtered element lists, then details
 * or connectors for chosen IDs, plus two calls that walk a subtree of maps. Every call validates
 * the GUID first and reloads map data from the service instead of caching it. Each call catches
 * exceptions: the first four turn failures into a JSON object with an error field, and the subtree
 * calls turn them into a plain Russian message.
 */
using WelveLia.AI.Services;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;
using System.ComponentModel;
using System.Text;
using System.Text.Json;

namespace WelveLia.AI.Tools;

/// Tool для анализа процессных карт с прогрессивным раскрытием и защитой от больших схем
public class ProcessMapAnalysisTool
{
    /// <summary>
    /// Caps the total number of element lines GetSubtreeElements writes across all maps of a
    /// subtree; GetElementsByType applies its own literal cap of 200.
    /// </summary>
    private const int SubtreeElementsLimit = 200;

    /// <summary>
    /// The only data source; each tool call asks it afresh for map data, so the calls share no
    /// state beyond these two fields.
    /// </summary>
    private readonly IProcessMapService _processMapService;
    private readonly ILogger<ProcessMapAnalysisTool> _logger;

    public ProcessMapAnalysisTool(
        IProcessMapService processMapService,
        ILogger<ProcessMapAnalysisTool> logger)
    {
        _processMapService = processMapService;
        _logger = logger;
    }

    /// Преобразует этот экземпляр инструмента в коллекцию AITools для function calling
    public IEnumerable<AITool> AsAITools()
    {
        // Each enumeration builds new function wrappers bound to this instance, and the
        // Description attributes on the methods and parameters supply the descriptions the model
        // reads when choosing a call.
        yield return AIFunctionFactory.Create(GetMapSummary);
        yield return AIFunctionFactory.Create(GetElementsByType);
        yield return AIFunctionFactory.Create(GetElementDetails);
        yield return AIFunctionFactory.Create(GetConnectorsByElement);
        yield return AIFunctionFactory.Create(GetSubtreeMaps);
        yield return AIFunctionFactory.Create(GetSubtreeElements);
    }

    /// Первичный этап: Получить сводку процессной карты без загрузки всех элементов
    [Description("Get lightweight summary of process map (name, element count by type). Use this FIRST to assess map size.")]
    public async Task<string> GetMapSummary(
        [Description("Process map ID (GUID)")] string mapId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Fetching map summary for MapId: {MapId}", mapId);

            // An unparseable ID returns an error before any service call, so the model gets a
            // readable message instead of an exception.
            if (!Guid.TryParse(mapId, out var guidMapId))
            {
                return JsonSerializer.Serialize(new { error = $"Invalid map ID format: {mapId}" });
            }

            // A null result is treated as not found and reported as an error object, not thrown.
            var mapData = await _processMapService.GetMapDataAsync(guidMapId, cancellationToken);

            if (mapData == null)
            {
                return JsonSerializer.Serialize(new { error = $"Process map with ID {mapId} not found." });
            }

            // Возвращаем только метаданные и РАЗМЕР
            var elementsByType = mapData.Elements
                .GroupBy(element => element.NotationElementName)
                .Select(group => new { Type = group.Key, Count = group.Count() })
                .OrderByDescending(typeGroup => typeGroup.Count)
                .ToList();

            // Elements were grouped by notation name and ordered largest group first. The
            // recommendation uses a strict greater-than: a map with exactly 50 elements is called
            // small, and one with 51 is called large.
            var summary = new
            {
                mapId = mapData.MapId.ToString(),
                name = mapData.MapName,
                totalElements = mapData.Elements.Count,
                totalConnectors = mapData.Connectors.Count,
                elementsByType = elementsByType,
                recommendation = mapData.Elements.Count > 50
                    ? "Large map detected. Use GetElementsByType to filter specific elements."
                    : "Small map. Safe to get all elements with GetElementsByType."
            };

            _logger.LogInformation("Map summary retrieved. MapId: {MapId}, Elements: {ElementCount}",
                mapId, mapData.Elements.Count);

            // Only successful results are indented; the error objects above and below are
            // serialized compactly.
            return JsonSerializer.Serialize(summary, new JsonSerializerOptions { WriteIndented = true });
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Error fetching map summary. MapId: {MapId}", mapId);
            // Any exception, including cancellation through the token, is turned into an error
            // JSON string rather than propagated to the caller.
            return JsonSerializer.Serialize(new { error = exception.Message });
        }
    }

    /// Второй этап: Получить элементы по типу с ограничением количества
    [Description("Get filtered elements from process map by type and/or name pattern. Use after GetMapSummary to load specific elements.")]
    public async Task<string> GetElementsByType(
        [Description("Process map ID (GUID)")] string mapId,
        [Description("Element type filter (e.g., 'Task', 'Gateway', 'Event'). Leave empty for all types.")] string? elementType = null,
        [Description("Name filter - returns elements containing this text in name (case-insensitive). Leave empty for no name filtering.")] string? nameFilter = null,
        [Description("Maximum elements to return (default 50, max 200)")] int limit = 50,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Fetching filtered elements. MapId: {MapId}, Type: {Type}, NameFilter: {NameFilter}, Limit: {Limit}",
                mapId, elementType ?? "All", nameFilter ?? "None", limit);

            if (!Guid.TryParse(mapId, out var guidMapId))
            {
                return JsonSerializer.Serialize(new { error = $"Invalid map ID format: {mapId}" });
            }

            // Ограничиваем лимит
            limit = Math.Min(limit, 200);

            // The limit was only capped from above at 200 before this fetch. A zero or negative
            // limit passes through unchanged, and Take then yields no elements.
            var mapData = await _processMapService.GetMapDataAsync(guidMapId, cancellationToken);

            if (mapData == null)
            {
                return JsonSerializer.Serialize(new { error = $"Process map with ID {mapId} not found." });
            }

            // Фильтруем элементы
            var filteredElements = mapData.Elements.AsEnumerable();

            if (!string.IsNullOrWhiteSpace(elementType))
            {
                // The type filter is a case-insensitive substring match against either the
                // notation name or the node type, so 'event' would match both 'StartEvent' and
                // 'EndEvent'.
                filteredElements = filteredElements.Where(element =>
                    element.NotationElementName.Contains(elementType, StringComparison.OrdinalIgnoreCase) ||
                    element.Type.Contains(elementType, StringComparison.OrdinalIgnoreCase));
            }

            if (!string.IsNullOrWhiteSpace(nameFilter))
            {
                // The name filter narrows the already type-filtered sequence, so the two filters
                // combine as AND.
                filteredElements = filteredElements.Where(element =>
                    element.Name.Contains(nameFilter, StringComparison.OrdinalIgnoreCase));
            }

            // Take stops after limit matches, so matchedCount is the number returned, not the
            // number of all matches in the map.
            var limitedElements = filteredElements
                .Take(limit)
                .Select(element => new
                {
                    id = element.Id,
                    name = element.Name,
                    type = element.NotationElementName,
                    nodeType = element.Type
                })
                .ToList();

            // The note appears whenever the returned count equals the limit. Exactly 50 matches
            // with limit 50 also get it, although nothing was cut, and with limit 0 it appears
            // over an empty list.
            var result = new
            {
                mapId = mapData.MapId.ToString(),
                mapName = mapData.MapName,
                filter = new { type = elementType ?? "All", name = nameFilter ?? "None", limit },
                matchedCount = limitedElements.Count,
                totalMapElements = mapData.Elements.Count,
                elements = limitedElements,
                note = limitedElements.Count == limit
                    ? $"Showing first {limit} elements. Use GetElementDetails with specific IDs for full info."
                    : null
            };

            _logger.LogInformation("Filtered elements retrieved. MapId: {MapId}, Matched: {MatchedCount}",
                mapId, limitedElements.Count);

            return JsonSerializer.Serialize(result, new JsonSerializerOptions { WriteIndented = true });
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Error fetching filtered elements. MapId: {MapId}", mapId);
            return JsonSerializer.Serialize(new { error = exception.Message });
        }
    }

    /// Третий этап: Получить полные детали конкретного элемента по ID
    [Description("Get detailed information about specific elements by their IDs. Use after GetElementsByType to get full details of selected elements.")]
    public async Task<string> GetElementDetails(
        [Description("Process map ID (GUID)")] string mapId,
        [Description("Comma-separated list of element IDs to get details for (max 20 elements)")] string elementIds,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Fetching element details. MapId: {MapId}, ElementIds: {ElementIds}", mapId, elementIds);

            if (!Guid.TryParse(mapId, out var guidMapId))
            {
                return JsonSerializer.Serialize(new { error = $"Invalid map ID format: {mapId}" });
            }

            // IDs are trimmed, empty entries are dropped and only the first 20 are kept.
            // Duplicates are kept too, so 'a, a' gives two requested IDs.
            var ids = elementIds.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Take(20)
                .ToList();

            // This is checked before loading the map, so an input of only commas or spaces costs
            // no service call.
            if (ids.Count == 0)
            {
                return JsonSerializer.Serialize(new { error = "No element IDs provided" });
            }

            var mapData = await _processMapService.GetMapDataAsync(guidMapId, cancellationToken);

            if (mapData == null)
            {
                return JsonSerializer.Serialize(new { error = $"Process map with ID {mapId} not found." });
            }

            // Each map element is tested once against the ID list with exact, case-sensitive
            // string equality. A duplicated request ID therefore yields one result, and foundCount
            // can be below requestedIds.Count.
            var elements = mapData.Elements
                .Where(element => ids.Contains(element.Id))
                .Select(element => new
                {
                    id = element.Id,
                    name = element.Name,
                    type = element.NotationElementName,
                    nodeType = element.Type
                })
                .ToList();

            var result = new
            {
                mapId = mapData.MapId.ToString(),
                mapName = mapData.MapName,
                requestedIds = ids,
                foundCount = elements.Count,
                elements = elements
            };

            // The log line records found versus requested, so unmatched IDs show up as a gap
            // between the two counts.
            _logger.LogInformation("Element details retrieved. MapId: {MapId}, Found: {FoundCount}/{RequestedCount}",
                mapId, elements.Count, ids.Count);

            return JsonSerializer.Serialize(result, new JsonSerializerOptions { WriteIndented = true });
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Error fetching element details. MapId: {MapId}", mapId);
            return JsonSerializer.Serialize(new { error = exception.Message });
        }
    }

    /// Получить коннекторы для конкретного элемента (входящие/исходящие потоки)
    [Description("Get connectors (incoming/outgoing) for specific element. Use to understand process flow around an element.")]
    public async Task<string> GetConnectorsByElement(
        [Description("Process map ID (GUID)")] string mapId,
        [Description("Element ID to get connectors for")] string elementId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Fetching connectors for element. MapId: {MapId}, ElementId: {ElementId}", mapId, elementId);

            if (!Guid.TryParse(mapId, out var guidMapId))
            {
                return JsonSerializer.Serialize(new { error = $"Invalid map ID format: {mapId}" });
            }

            var mapData = await _processMapService.GetMapDataAsync(guidMapId, cancellationToken);

            if (mapData == null)
            {
                return JsonSerializer.Serialize(new { error = $"Process map with ID {mapId} not found." });
            }

            // Connectors are listed only for an element present in this map, found by exact ID
            // comparison.
            var element = mapData.Elements.FirstOrDefault(candidate => candidate.Id == elementId);
            if (element == null)
            {
                return JsonSerializer.Serialize(new { error = $"Element {elementId} not found in map" });
            }

            // Incoming connectors are those ending at the element. For each one, the source name
            // comes from a linear scan of the elements, with 'Unknown' when the source ID is not
            // among this map's elements, so the cost grows with connectors times elements.
            var incomingConnectors = mapData.Connectors
                .Where(connector => connector.TargetElementId == elementId)
                .Select(connector => new
                {
                    connectorId = connector.Id,
                    fromElementId = connector.SourceElementId,
                    fromElementName = mapData.Elements.FirstOrDefault(candidate => candidate.Id == connector.SourceElementId)?.Name ?? "Unknown",
                    label = connector.Label,
                    type = connector.Type
                })
                .ToList();

            // This mirrors the incoming query with source and target swapped. A connector from the
            // element to itself appears in both lists.
            var outgoingConnectors = mapData.Connectors
                .Where(connector => connector.SourceElementId == elementId)
                .Select(connector => new
                {
                    connectorId = connector.Id,
                    toElementId = connector.TargetElementId,
                    toElementName = mapData.Elements.FirstOrDefault(candidate => candidate.Id == connector.TargetElementId)?.Name ?? "Unknown",
                    label = connector.Label,
                    type = connector.Type
                })
                .ToList();

            var result = new
            {
                mapId = mapData.MapId.ToString(),
                mapName = mapData.MapName,
                element = new { id = element.Id, name = element.Name, type = element.NotationElementName },
                incomingConnectors = incomingConnectors,
                outgoingConnectors = outgoingConnectors,
                summary = new
                {
                    incomingCount = incomingConnectors.Count,
                    outgoingCount = outgoingConnectors.Count
                }
            };

            _logger.LogInformation("Connectors retrieved. MapId: {MapId}, ElementId: {ElementId}, Incoming: {InCount}, Outgoing: {OutCount}",
                mapId, elementId, incomingConnectors.Count, outgoingConnectors.Count);

            return JsonSerializer.Serialize(result, new JsonSerializerOptions { WriteIndented = true });
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Error fetching connectors. MapId: {MapId}, ElementId: {ElementId}", mapId, elementId);
            return JsonSerializer.Serialize(new { error = exception.Message });
        }
    }

    /// Получить список карт в поддереве (без загрузки элементов)
    [Description("Get all maps in analytic tree subtree starting from rootMapId. Returns map titles, notations, levels and depths. Use to explore process hierarchy before analyzing elements.")]
    public async Task<string> GetSubtreeMaps(
        [Description("Root map ID (GUID) — starting point of the subtree")] string rootMapId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Unlike the first four tools, the subtree tools return plain Russian text rather than
            // JSON, for both errors and results, and they do not log the start of the call.
            if (!Guid.TryParse(rootMapId, out var guidRootMapId))
            {
                return $"Невалидный rootMapId: {rootMapId}";
            }

            var maps = await _processMapService.GetSubtreeMapsAsync(guidRootMapId, cancellationToken);

            // An empty list covers both an unknown root and a subtree that yields no maps; both
            // get the same message.
            if (maps.Count == 0)
            {
                return $"Поддерево с корнем {rootMapId} не найдено или пустое.";
            }

            // The code treats the first returned entry as the root when writing the heading line.
            var rootTitle = maps[0].Title;
            var sb = new StringBuilder();
            sb.AppendLine($"Поддерево \"{rootTitle}\" ({maps.Count} карт):");
            foreach (var mapInfo in maps)
            {
                // Indentation is two spaces per depth level, so a depth-2 map is indented four
                // spaces and the list reads as an outline of the hierarchy.
                var indent = new string(' ', mapInfo.Depth * 2);
                sb.AppendLine($"{indent}[depth={mapInfo.Depth}] {mapInfo.Title} ({mapInfo.Notation}, level={mapInfo.Level}) id={mapInfo.MapId}");
            }

            return sb.ToString();
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Error fetching subtree maps. RootMapId: {RootMapId}", rootMapId);
            return $"Ошибка при получении поддерева: {exception.Message}";
        }
    }

    /// Найти элементы по типу во всём поддереве
    [Description("Get elements from all maps in a subtree, optionally filtered by element types. Returns elements grouped by map with labels and types. Use to find specific element types (e.g. dataStorage, applicationSystem) across process hierarchy.")]
    public async Task<string> GetSubtreeElements(
        [Description("Root map ID (GUID) — starting point of the subtree")] string rootMapId,
        [Description("Comma-separated element type filter (e.g. 'dataStorage,dataObject'). Leave empty for all elements.")] string? elementTypes = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            if (!Guid.TryParse(rootMapId, out var guidRootMapId))
            {
                return $"Невалидный rootMapId: {rootMapId}";
            }

            var maps = await _processMapService.GetSubtreeMapsAsync(guidRootMapId, cancellationToken);
            if (maps.Count == 0)
            {
                return $"Поддерево с корнем {rootMapId} не найдено или пустое.";
            }

            // A null filter means all elements. Otherwise the types are split on commas into a
            // case-insensitive set, giving exact whole-name matching, unlike the substring
            // matching in GetElementsByType.
            HashSet<string>? typeFilter = string.IsNullOrWhiteSpace(elementTypes)
                ? null
                : elementTypes.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToHashSet(StringComparer.OrdinalIgnoreCase);

            var mapIds = maps.Select(mapInfo => mapInfo.MapId).ToList();
            // All subtree maps are loaded in one batch request, and the results are then matched
            // back to the subtree order by MapId.
            var allMapsData = await _processMapService.GetMapsDataAsync(mapIds, cancellationToken);

            var sb = new StringBuilder();
            var totalCount = 0;
            var totalElements = 0;
            var limitReached = false;
            var rootTitle = maps[0].Title;

            foreach (var mapInfo in maps)
            {
                if (limitReached)
                {
                    break;
                }

                // A map that is in the subtree list but absent from the batch result is skipped
                // without any message.
                var mapData = allMapsData.FirstOrDefault(data => data.MapId == mapInfo.MapId);
                if (mapData == null)
                {
                    continue;
                }

                var filteredElements = mapData.Elements.AsEnumerable();
                if (typeFilter != null)
                {
                    filteredElements = filteredElements.Where(element =>
                        typeFilter.Contains(element.Type) ||
                        typeFilter.Contains(element.NotationElementName));
                }

                var elements = filteredElements.ToList();
                // totalElements counts every match in each visited map, even matches later cut by
                // the limit. Maps after the stop are not visited, so it is not always the full
                // subtree total.
                totalElements += elements.Count;

                if (elements.Count == 0)
                {
                    continue;
                }

                // The leading newline leaves a blank line before each map block, and maps with no
                // matches get no block at all.
                sb.AppendLine($"\nКарта: \"{mapInfo.Title}\" ({mapInfo.Notation})");
                foreach (var element in elements)
                {
                    // The limit is tested before writing, so 200 lines are printed and the marker
                    // is written when a 201st match is reached. With exactly 200 matches in total,
                    // no marker appears and limitReached stays false. If the 200th line ends a
                    // map, the next map with matches still gets its heading written before the
                    // marker.
                    if (totalCount >= SubtreeElementsLimit)
                    {
                        sb.AppendLine($"  ... достигнут лимит {SubtreeElementsLimit} элементов");
                        limitReached = true;
                        break;
                    }

                    sb.AppendLine($"  - [{element.Type}] \"{element.Name}\" (id={element.Id})");
                    totalCount++;
                }
            }

            // Zero printed elements means nothing matched anywhere, since the limit can only stop
            // output after 200 lines have been written.
            if (totalCount == 0)
            {
                var typeInfo = typeFilter != null ? " с типами [" + string.Join(", ", typeFilter) + "]" : "";
                return $"В поддереве \"{rootTitle}\" не найдено элементов{typeInfo}.";
            }

            // The two headings differ only when the limit was hit. In that case the heading shows
            // printed lines against matches counted in the visited maps, for example 200 of 340.
            var header = limitReached
                ? $"Элементы поддерева \"{rootTitle}\" (показано {totalCount} из {totalElements}):\n"
                : $"Элементы поддерева \"{rootTitle}\" ({totalCount} найдено):\n";
            // The heading is prepended last because the totals are only known after the loop; the
            // concatenation calls the builder's ToString.
            return header + sb;
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Error fetching subtree elements. RootMapId: {RootMapId}", rootMapId);
            return $"Ошибка при получении элементов поддерева: {exception.Message}";
        }
    }
}

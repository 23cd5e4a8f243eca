using Microsoft.Extensions.Logging;
using WelveLia.Application.Commands.Map;
using WelveLia.Application.Commands.Map.Connectors;
using WelveLia.Application.Commands.Map.Nodes;
using WelveLia.Application.DTOs.AutoLayout;
using WelveLia.Mining.Models;
using WelveLia.Services.AutoLayout;

namespace WelveLia.Infrastructure.Ai.Services;

/// <summary>
/// BPMN-эталон с полной маршрутизацией соединений
/// (<see cref="IBpmnReferenceLayoutService"/>). Раскладка делегируется движку
/// AutoLayoutService — эталоны чертятся той же пайплайн-конфигурацией, что
/// сохранённые карты.
///
/// Если движок не отработал (исключение или вырожденная карта — все узлы
/// в одной позиции) — отказоустойчивый fallback на локальную раскладку
/// BuildCommands: поток анализа трасс не падает, только деградирует до
/// прежней геометрии, а причина уходит в лог.
/// </summary>
public sealed class BpmnReferenceLayoutService : IBpmnReferenceLayoutService
{
    private readonly AutoLayoutService _autoLayout;
    private readonly ILogger<BpmnReferenceLayoutService> _logger;

    public BpmnReferenceLayoutService(AutoLayoutService autoLayoutService,
        ILogger<BpmnReferenceLayoutService> logger)
    {
        _autoLayout = autoLayoutService;
        _logger = logger;
    }

    /// <inheritdoc/>
    public async Task<IReadOnlyList<BaseMapCommand>> BuildCommandsAsync(BpmnGraph graph, string mapName,
        CancellationToken cancellationToken = default)
    {
        // Checked outside the try so a null graph throws rather than being swallowed by the
        // fallback.
        ArgumentNullException.ThrowIfNull(graph);

        try
        {
            var request = BpmnGraphToMapCommands.ToLayoutRequest(graph, mapName);
            ApplyLayoutResponse response = await _autoLayout.ApplyLayoutAsync(request, cancellationToken);
            IReadOnlyList<BaseMapCommand> commands = BpmnGraphToMapCommands.FromLayoutedMap(response.Map);

            // Вырожденная раскладка: проверяем структурный инвариант —
            // при N≥2 узлах должно быть ≥2 разных позиций (X,Y), иначе
            // считаем раскладку вырожденной и идём по fallback-ветке.
            var nodes = commands.OfType<AddNodeMapCommand>().ToList();
            // Only two or more nodes can collapse; three nodes all at (0,0) give one distinct
            // position and trigger the fallback, while a single node never does.
            bool layoutCollapsed = nodes.Count > 1
                && nodes.Select(n => (n.X, n.Y)).Distinct().Count() == 1;

            // An empty result is treated like a collapsed one and also falls through to the local
            // layout.
            if (nodes.Count > 0 && !layoutCollapsed)
            {
                // Connectors with null or empty waypoints count as unrouted.
                int routed = commands.OfType<AddConnectorMapCommand>()
                    .Count(connector => connector.Waypoints is { Count: > 0 });
                _logger.LogInformation(
                    "Эталон '{MapName}': применена полная раскладка ({NodeCount} узлов, {Routed} коннекторов с маршрутизацией)",
                    mapName, nodes.Count, routed);
                return commands;
            }

            _logger.LogError(
                "Эталон '{MapName}': AutoLayoutService вернул {State} карту — fallback на локальную раскладку (коннекторы прямые, без waypoints)",
                mapName, layoutCollapsed ? "вырожденную" : "пустую");
        }
        catch (Exception ex)
        {
            // Every exception lands here, including cancellation, so the caller gets the local
            // layout instead of an exception.
            _logger.LogError(ex,
                "Эталон '{MapName}': полная раскладка через AutoLayoutService упала — fallback на локальную раскладку (коннекторы прямые, без waypoints)",
                mapName);
        }

        // Reached after an empty or collapsed layout or any exception; connectors here are
        // straight.
        return BpmnGraphToMapCommands.Build(graph);
    }
}

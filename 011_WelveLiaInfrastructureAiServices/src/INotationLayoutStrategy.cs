/*
 * Declares a notation-specific layout strategy. It turns a process map, the notation element
 * properties, optional connectors and an optional configuration into a map DTO. It also reports
 * diagnostics for the last layout, as text or JSON.
 */
using WelveLia.Application.DTOs.AiWizard;
using WelveLia.Application.DTOs.ProcessModeling.Map;
using WelveLia.Domain.ProcessModeling.Entities.Configuration;
using WelveLia.Infrastructure.Ai.Models.Layout;

namespace WelveLia.Infrastructure.Ai.Services.Layout;

public interface INotationLayoutStrategy
{
    string NotationName { get; }

    Task<MapDto> ApplyLayoutAsync(
        ProcessMapDto processMap,
        Dictionary<string, (int propId, NotationElementStyles styles)> notationElementPropByName,
        List<NotationConnector>? notationConnectors = null,
        BpmnLayoutConfig? config = null,
        CancellationToken ct = default);

    string GetLastLayoutDiagnostics();
    string ExportDiagnosticsJson();
}

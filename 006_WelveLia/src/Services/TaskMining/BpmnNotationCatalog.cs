using Microsoft.EntityFrameworkCore;

using WelveLia.Domain.ProcessModeling.Entities.Configuration;
using WelveLia.Infrastructure.Persistence.Context;

namespace WelveLia.Services.TaskMining;

/// <summary>
/// Каталог стилей BPMN-нотации, загружаемый из БД. Без запасных цветов и ширин: если стиля нет в БД —
/// это ошибка конфигурации, и раскладка не запускается.
/// </summary>
public sealed class BpmnNotationCatalog(PSDatabaseContext dbContext)
{
    /// <summary>Имя элемента → (id в БД, стили).</summary>
    public async Task<(Dictionary<string, (int ElementId, NotationElementStyles Styles)> Elements, List<NotationConnector> Connectors)>
        LoadAsync(CancellationToken ct = default)
    {
        // Element and connector styles are included eagerly so the returned tuples carry them.
        var notations = await dbContext.Notations
            .Include(item => item.NotationElements)
                .ThenInclude(element => element.Styles)
            .Include(item => item.NotationConnectors)
                .ThenInclude(connector => connector.Style)
            .ToListAsync(ct);

        // The name match ignores case, so "BPMN" or "Bpmn" is accepted; if several rows match, the
        // first one loaded wins.
        var bpmn = notations.FirstOrDefault(item => item.Name.Equals("bpmn", StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException("Нотация BPMN не найдена в БД — раскладка невозможна.");

        // Keys are case-sensitive, and two elements with the same name make ToDictionary throw.
        var elements = bpmn.NotationElements.ToDictionary(
            element => element.Name,
            element => (element.Id, element.Styles));

        return (elements, bpmn.NotationConnectors.ToList());
    }
}

/*
 * Reads every notation element once into memory without tracking, takes the ids of five of them by
 * exact name, and then loads one node template for each of the start, end, XOR-gateway and task
 * elements. The super-process element gets an id but no template. Templates are awaited one after
 * another on the same context. A missing element or template throws InvalidOperationException, so
 * the caller gets either the full id set with all four templates or an exception.
 */
using WelveLia.Domain.ProcessModeling.Entities.Configuration;
using WelveLia.Domain.TaskRecorder.Entities;
using WelveLia.Infrastructure.Persistence.Context;
using Microsoft.EntityFrameworkCore;

namespace WelveLia.Services.TaskMining;

/// <summary>
/// Загружает идентификаторы элементов нотации и шаблоны узлов BPMN из БД.
/// </summary>
public sealed class BpmnDiagramTemplatesProvider
{
    private readonly PSDatabaseContext dbContext;

    public BpmnDiagramTemplatesProvider(PSDatabaseContext dbContext)
    {
        this.dbContext = dbContext;
    }

    public async Task<(NotationElementIds ElementIds, BpmnDiagramNodeTemplates Templates)> LoadAsync(CancellationToken ct = default)
    {
        // The whole table is loaded once so that the five name lookups below run in memory, not as
        // five separate queries.
        var elements = await dbContext.NotationElements.AsNoTracking().ToListAsync(ct);
        var elementIds = new NotationElementIds
        {
            SuperProcessElementId = RequireElementId(elements, "superProcess"),
            StartElementId = RequireElementId(elements, "start_event_none"),
            EndElementId = RequireElementId(elements, "end_event_none"),
            TaskElementId = RequireElementId(elements, "task"),
            IfElementId = RequireElementId(elements, "gateway_xor"),
        };

        // The awaits run one after another because a single DbContext does not allow concurrent
        // operations.
        var templates = new BpmnDiagramNodeTemplates
        {
            StartNodeTemplate = await RequireTemplateAsync(elementIds.StartElementId, "start_event_none", ct),
            EndNodeTemplate = await RequireTemplateAsync(elementIds.EndElementId, "end_event_none", ct),
            GatewayNodeTemplate = await RequireTemplateAsync(elementIds.IfElementId, "gateway_xor", ct),
            TaskNodeTemplate = await RequireTemplateAsync(elementIds.TaskElementId, "task", ct),
        };

        return (elementIds, templates);
    }

    private static int RequireElementId(IReadOnlyCollection<NotationElement> elements, string name)
    {
        // Names are matched with ordinal, case-sensitive equality. If several rows share a name,
        // the first one in the loaded list wins.
        var element = elements.FirstOrDefault(item => item.Name == name);
        if (element is null)
        {
            throw new InvalidOperationException($"Элемент нотации '{name}' не найден в БД — компиляция BPMN невозможна.");
        }

        return element.Id;
    }

    private async Task<NodeTemplate> RequireTemplateAsync(int? notationElementId, string name, CancellationToken ct)
    {
        // There is no ordering here, so if several templates point to the same element, the row
        // the database returns first is used.
        var template = await dbContext.NodeTemplates.FirstOrDefaultAsync(item => item.NotationElementId == notationElementId, ct);
        if (template is null)
        {
            throw new InvalidOperationException($"Шаблон узла для элемента нотации '{name}' не найден в БД — компиляция BPMN невозможна.");
        }

        return template;
    }
}

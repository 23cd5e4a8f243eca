using Microsoft.EntityFrameworkCore;
using WelveLia.Application.Commands.Map;
using WelveLia.Application.Commands.Map.Nodes;
using WelveLia.Infrastructure.Persistence.Context;
using System.Threading;
using System.Threading.Tasks;

namespace WelveLia.Services.ProcessModeling.Map
{
    public record PropTemplateValidationDto
    {
        public Guid? GroupId { get; init; }

        public required int TypeId { get; init; }

        public required int TemplateId { get; init; }

        public required string Name { get; init; }

        public required string DisplayName { get; init; }
    }

    /// <summary>
    /// Lazily loads, once per instance, the default property templates of the element types added
    /// by the given commands, keyed by element type.
    /// </summary>
    internal sealed class PropertyWithDefaultValueContext
    {
        private readonly Lazy<Task<Dictionary<string, (int Id, string Value)[]>>> _elementDefaultPropertyTemplates;

        public PropertyWithDefaultValueContext(
            string mapNotationName,
            byte mapLevel,
            ICollection<BaseMapCommand> commands,
            PSDatabaseContext dbContext)
        {
            // With PublicationOnly, racing threads may each start the queries, but only the first
            // finished task is kept and later calls get it.
            _elementDefaultPropertyTemplates = new(() => Initialize(dbContext, commands, mapLevel, mapNotationName), LazyThreadSafetyMode.PublicationOnly);
        }

        public ValueTask<IReadOnlyCollection<(int Id, string Value)>> GetElementDefaultPropertyTemplates(string elementType)
        {
            // A blank element type returns an empty set without starting the database load.
            if (string.IsNullOrWhiteSpace(elementType))
            {
                return ValueTask.FromResult<IReadOnlyCollection<(int Id, string Value)>>([]);
            }

            var task = _elementDefaultPropertyTemplates.Value;

            // Once the load has succeeded, the result is returned synchronously without an async
            // state machine.
            if (task.IsCompletedSuccessfully)
            {
                return ValueTask.FromResult<IReadOnlyCollection<(int Id, string Value)>>(task.Result.TryGetValue(elementType, out var result) ? result : []);
            }

            return GetElementDefaultPropertyTemplatesSlow(task, elementType);

            static async ValueTask<IReadOnlyCollection<(int Id, string Value)>> GetElementDefaultPropertyTemplatesSlow(Task<Dictionary<string, (int Id, string Value)[]>> task, string typeToSearch)
            {
                var result = await task;

                return result.TryGetValue(typeToSearch, out var value) ? value : [];
            }
        }

        private static async Task<Dictionary<string, (int Id, string Value)[]>> Initialize(
            PSDatabaseContext dbContext,
            ICollection<BaseMapCommand> commands,
            byte mapLevel,
            string mapNotationName)
        {
            var notation = await dbContext.Maps.Where(m => m.Name == mapNotationName).Select(m => new { m.Id, m.TypeId }).FirstOrDefaultAsync();
            var level = await dbContext.MapTypes.Where(m => m.Id == notation.TypeId).Select(m => new { m.CostElementTypeId, m.AnalyticElementTypeId }).FirstOrDefaultAsync();

            // Only element types added through AddNodeMapCommand in this batch are kept in the
            // result.
            var notationElementNames = commands
                .OfType<AddNodeMapCommand>()
                .Select(p => p.Type)
                .Distinct()
                .ToArray();

            // Rows are limited to the cost and analytic element types of the notation's map type.
            // A default template id of null, 0 or -1 is skipped, as is property id -1. A null
            // property level or MapNotationId 0 applies to every level or notation.
            return await dbContext.MapElementTypesPropertiesWithTemplatesIds
                        .Where(x =>
                            (x.ElementId == level.CostElementTypeId || x.ElementId == level.AnalyticElementTypeId) &&
                            (x.DefaultTemplateId != null && x.DefaultTemplateId != 0 && x.DefaultTemplateId != -1) &&
                            (x.PropertyLevel == null || x.PropertyLevel == mapLevel) &&
                            x.PropertyId != -1 &&
                            (x.MapNotationId == notation.Id || x.MapNotationId == 0))
                        .Select(x => new
                        {
                            ElementType = dbContext.MapElementTypes.Where(y => y.Id == x.ElementId).Select(y => y.Value).FirstOrDefault(),
                            x.PropertyId,
                            Value = dbContext.PropertiesTemplates.Where(y => y.Id == x.DefaultTemplateId).Select(y => y.Name).FirstOrDefault()
                        })
                        .Where(x => x.ElementType != null && x.Value != null && notationElementNames.Contains(x.ElementType))
                        .GroupBy(x => x.ElementType!)
                        .ToDictionaryAsync(g => g.Key, g => g.Select(x => (x.PropertyId, x.Value!)).ToArray());
        }
    }
}

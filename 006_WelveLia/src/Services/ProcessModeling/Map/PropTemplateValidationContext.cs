/*
 * Loads, on first demand and once per instance, the property templates that apply to each element
 * type added by a set of map commands, and returns them by element type. The constructor only
 * stores a deferred query. The first lookup with a non-blank type runs Initialize, and every later
 * lookup reuses that same task and its dictionary. PropTemplateValidationDto is a plain record of
 * a template's group, type, id and names.
 */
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

    internal sealed class PropertyWithDefaultValueContext
    {
        /// <summary>
        /// Maps a notation element name to its distinct (property template Id, Name) pairs. It is
        /// lazy, so no database query runs until a lookup needs it.
        /// </summary>
        private readonly Lazy<Task<Dictionary<string, (int Id, string Value)[]>>> _elementDefaultPropertyTemplates;

        public PropertyWithDefaultValueContext(
            string mapNotationName,
            byte mapLevel,
            ICollection<BaseMapCommand> commands,
            PSDatabaseContext dbContext)
        {
            // With PublicationOnly, callers that arrive together may each run the factory, but the
            // first task it returns is the one stored and shared by all later reads.
            _elementDefaultPropertyTemplates = new(() => Initialize(dbContext, commands, mapLevel, mapNotationName), LazyThreadSafetyMode.PublicationOnly);
        }

        public ValueTask<IReadOnlyCollection<(int Id, string Value)>> GetElementDefaultPropertyTemplates(string elementType)
        {
            // A blank type gets an empty list without starting the query.
            if (string.IsNullOrWhiteSpace(elementType))
            {
                return ValueTask.FromResult<IReadOnlyCollection<(int Id, string Value)>>([]);
            }

            var task = _elementDefaultPropertyTemplates.Value;

            // Once the data has loaded, the result is returned synchronously with no async state
            // machine. An element type absent from the dictionary gives an empty list.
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
            // Only AddNodeMapCommand types are looked up, each one once. With no such commands,
            // Contains matches nothing and the dictionary comes out empty.
            var notationElementNames = commands
                .OfType<AddNodeMapCommand>()
                .Select(p => p.Type)
                .Distinct()
                .ToArray();

            // Rows are the property templates of the node templates of the notation's elements at
            // mapLevel; notation names are compared lower-cased.
            var rows = await dbContext.NodeTemplates
                        .AsNoTracking()
                        .Where(nt => nt.NotationElement.Notation.Name.ToLower() == mapNotationName.ToLower()
                                     && nt.Level != null && nt.Level.LevelNumber == mapLevel
                                     && notationElementNames.Contains(nt.NotationElement.Name))
                        .SelectMany(nt => nt.PropertyTemplates.Select(pt => new { ElementType = nt.NotationElement.Name, PropertyId = pt.Id, Value = pt.Name }))
                        .ToListAsync();
            // Templates with a null Name are dropped. Distinct collapses equal (Id, Name) pairs,
            // so one property template reached through two matching node templates of the same
            // element appears once.
            return rows.Where(x => x.Value != null)
                        .GroupBy(x => x.ElementType)
                        .ToDictionary(g => g.Key, g => g.Select(x => (x.PropertyId, x.Value!)).Distinct().ToArray());
        }
    }
}

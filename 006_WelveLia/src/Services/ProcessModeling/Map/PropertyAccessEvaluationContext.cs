/*
 * Decides, for one batch of map commands, whether the user may edit each property template those
 * commands touch. It collects template ids from property-carrying commands, looks up each
 * template's data set, and asks the access service for the user's roles on those data sets. The
 * resulting id-to-role map is built lazily on the first check, not in the constructor, and every
 * later check reuses it. An instance from AllowAll skips all of this and grants every check.
 */
using Microsoft.EntityFrameworkCore;
using WelveLia.Application.Commands.Map;
using WelveLia.Application.Commands.Map.Connectors;
using WelveLia.Application.Commands.Map.Nodes;
using WelveLia.Application.Interfaces.Core.Security;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.Shared.Enums;

namespace WelveLia.Services.ProcessModeling.Map;

internal sealed class PropertyAccessEvaluationContext
{
    /// <summary>
    /// Built on the first IsAllowedOperation call. PublicationOnly lets concurrent first callers
    /// each start Initialize, but all of them then share one published task. It stays null in an
    /// AllowAll instance, which is only safe to use because IsAllowedToEdit tests _allowAll first.
    /// </summary>
    private readonly Lazy<Task<Dictionary<int, AccessRole>>> _availablePropertyTemplateIds;
    private readonly bool _allowAll;

    public PropertyAccessEvaluationContext(UserDto user, ICollection<BaseMapCommand> commands, PSDatabaseContext dbContext, IAccessEvaluationService accessEvaluationService)
    {
        _availablePropertyTemplateIds = new Lazy<Task<Dictionary<int, AccessRole>>>(() => Initialize(user, commands, dbContext, accessEvaluationService), LazyThreadSafetyMode.PublicationOnly);
    }

    private PropertyAccessEvaluationContext(bool allowAll)
    {
        _allowAll = allowAll;
    }

    internal static PropertyAccessEvaluationContext AllowAll()
    {
        return new PropertyAccessEvaluationContext(allowAll: true);
    }

    private static async Task<Dictionary<int, AccessRole>> Initialize(
        UserDto user,
        ICollection<BaseMapCommand> commands,
        PSDatabaseContext dbContext,
        IAccessEvaluationService accessEvaluationService)
    {
        // Only property add and update commands on nodes and connectors, and the inline properties
        // of a new node or connector, contribute template ids.
        var propertyTemplateIds = commands.OfType<AddPropertyToNodeMapCommand>().Select(p => p.PropertyTemplateId)
            .Concat(commands.OfType<UpdatePropertyValueToNodeMapCommand>().Select(p => p.PropertyTemplateId))
            .Concat(commands.OfType<AddPropertyToConnectorMapCommand>().Select(p => p.PropertyTemplateId))
            .Concat(commands.OfType<UpdatePropertyValueToConnectorMapCommand>().Select(p => p.PropertyTemplateId))
            .Concat(commands.OfType<AddConnectorMapCommand>().SelectMany(c => c.Properties ?? []).Select(p => p.PropertyTemplateId))
            .Concat(commands.OfType<AddNodeMapCommand>().SelectMany(c => c.Properties ?? []).Select(p => p.PropertyTemplateId))
            .Distinct()
            .ToArray();

        // With no template ids, the database and access service are not queried, and every later
        // check answers false.
        if (propertyTemplateIds.Length == 0)
            return [];

        var templates = await dbContext.PropertyTemplates
            .AsNoTracking()
            .Where(t => propertyTemplateIds.Contains(t.Id))
            .Select(x => new { x.Id, DataSetId = (Guid?)x.DataSetPropertyTemplate.DataSetId })
            .ToArrayAsync();

        var permissions = await accessEvaluationService.GetOperationsOnResources(user, AccessRuleResourceType.DataSet, templates.Select(p => p.DataSetId.ToString()));

        var result = new Dictionary<int, AccessRole>();

        foreach (var templateId in propertyTemplateIds)
        {
            var template = templates.FirstOrDefault(t => t.Id == templateId);
            // A template id with no matching row, or with no permission entry for its data set, is
            // left out of the result, which later reads as denied.
            if (template is null) continue;

            var resourceId = template.DataSetId.ToString();
            if (!permissions.TryGetValue(resourceId, out var access)) continue;

            if (!result.TryAdd(templateId, access))
                result[templateId] |= access;
        }

        return result;
    }

    public ValueTask<bool> IsAllowedToEdit(int propertyTemplateId)
        => _allowAll ? new(true) : IsAllowedOperation(propertyTemplateId, AccessRole.Editor);

    private ValueTask<bool> IsAllowedOperation(int propertyTemplateId, AccessRole minAccessRole)
    {
        var task = _availablePropertyTemplateIds.Value;

        // Once the task has completed, the answer is returned synchronously without an async state
        // machine. HasFlag needs every bit of minAccessRole to be set in the stored access, so a
        // role that includes the Editor bits passes an Editor check.
        return task.IsCompletedSuccessfully
            ? new(task.Result.TryGetValue(propertyTemplateId, out var access) && access.HasFlag(minAccessRole))
            : Awaited(task, propertyTemplateId, minAccessRole);

        static async ValueTask<bool> Awaited(
            Task<Dictionary<int, AccessRole>> task, int propertyTemplateIdToSearch, AccessRole minAccessRole)
        {
            var propertyTemplateIds = await task;
            return propertyTemplateIds.TryGetValue(propertyTemplateIdToSearch, out var access) && access.HasFlag(minAccessRole);
        }
    }
}

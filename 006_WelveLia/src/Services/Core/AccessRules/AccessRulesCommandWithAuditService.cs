/*
 * Wraps an access-rule command service so that each create, remove, update and status change is
 * followed by a security audit entry. Each write first goes to the wrapped service; rule snapshots
 * are read around it without tracking, and the changes between them are computed. The catalog
 * structure from the query service turns permission keys and resource ids into readable titles.
 * The result goes into two JSON objects, previous and current values, which are sent to the audit
 * service. Updates produce a log entry only when a change was found.
 */
using WelveLia.Application.DTOs.ProcessModeling.NodesMap;
using System.Diagnostics;
using System.Text.Json.Nodes;
using Microsoft.EntityFrameworkCore;
using WelveLia.Application.DTOs.ProcessModeling.Security;
using WelveLia.Application.Interfaces.Core.Security;
using WelveLia.Common.Dtos;
using WelveLia.Domain.Core.Audit.Enums;
using WelveLia.Domain.Core.Security.Entities;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Models.Audit;
using WelveLia.Services.Core.AccessRules.Extensions;
using WelveLia.Services.Interfaces.Audit;
using WelveLia.Shared.Enums;
using WelveLia.Shared.Extensions;

namespace WelveLia.Services.Core.AccessRules;

/// <summary>
/// Decorator: it does the same work as the wrapped command service and adds the audit step after
/// each successful write, so a failing write throws before anything is logged.
/// </summary>
public sealed class AccessRulesCommandWithAuditService(
    IAccessRulesCommandService decorated,
    ISecurityAuditService securityAuditService,
    PSDatabaseContext db,
    IAccessRulesQueryService query)
    : IAccessRulesCommandService
{
    public async Task<Guid> Create(AccessRuleDto accessRuleDto, string userName, CancellationToken cancellationToken)
    {
        // The rule is created first, and the ID it returns is then used to reload the stored rule.
        // FirstAsync throws if that ID cannot be read back.
        var newRuleId = await decorated.Create(accessRuleDto, userName, cancellationToken);

        var rule = await db.AccessRules
            .AsNoTracking()
            .Include(p => p.ResourceAccesses)
            .Include(p => p.Permissions)
            .FirstAsync(p => p.Id == newRuleId, cancellationToken);

        var structure = await query.GetStructure(cancellationToken);
        // With no previous snapshot, every part of the new rule is diffed against nothing, so the
        // log has current values only.
        var difference = EnrichAuditParameters(structure, rule);

        await securityAuditService.LogInfo(new SecurityLogArguments<SecurityLoggableAction>
        {
            Action = SecurityLoggableAction.AccessRuleCreated,
            ActionResult = AuditOperationResult.Success,
            Resource = "Access-rule",
            ResourceId = newRuleId.ToString(),
            CurrentValue = difference.Curr,
            PreviousValue = difference.Prev
        }, cancellationToken);

        return newRuleId;
    }

    public async Task Remove(Guid id, string userName, CancellationToken cancellationToken)
    {
        // The name is read before deletion because the row can no longer be queried afterwards. It
        // is null when no rule has this id.
        var name = await db.AccessRules.Where(p => p.Id == id)
            .Select(p => p.Name)
            .FirstOrDefaultAsync(cancellationToken);

        await decorated.Remove(id, userName, cancellationToken);

        await securityAuditService.LogInfo(new SecurityLogArguments<SecurityLoggableAction>
        {
            Resource = "Access-rule",
            ResourceId = id.ToString(),
            Action = SecurityLoggableAction.AccessRuleRemoved,
            ActionResult = AuditOperationResult.Success,
            Payload = new
            {
                Name = name
            }
        }, cancellationToken);
    }

    public async Task Update(Guid id, AccessRuleDto accessRuleDto, string userName, CancellationToken cancellationToken)
    {
        // The snapshot taken before the change is the baseline for the diff. It is read untracked
        // so that the wrapped update cannot change this copy.
        var prev = await db.AccessRules
            .AsNoTracking()
            .Include(p => p.ResourceAccesses)
            .Include(p => p.Permissions)
            .FirstOrDefaultAsync(p => p.Id == id, cancellationToken);

        await decorated.Update(id, accessRuleDto, userName, cancellationToken);

        // Reloaded after the update. The null-forgiving use below assumes the rule still exists.
        var rule = await db.AccessRules
            .AsNoTracking()
            .Include(p => p.ResourceAccesses)
            .Include(p => p.Permissions)
            .FirstOrDefaultAsync(p => p.Id == id, cancellationToken);

        var structure = await query.GetStructure(cancellationToken);
        var difference = EnrichAuditParameters(structure, rule!, prev);

        // An update that changed nothing that was audited produces no log entry.
        if (difference.Prev.NotEmpty() || difference.Curr.NotEmpty())
        {
            await securityAuditService.LogInfo(new SecurityLogArguments<SecurityLoggableAction>
            {
                Action = SecurityLoggableAction.AccessRuleChanged,
                ActionResult = AuditOperationResult.Success,
                Resource = "Access-rule",
                ResourceId = id.ToString(),
                CurrentValue = difference.Curr,
                PreviousValue = difference.Prev
            }, cancellationToken);
        }
    }

    public async Task UpdateStatus(Guid id, bool enable, string userName, CancellationToken cancellationToken)
    {
        // The same before-and-after snapshot pattern as Update, so that enabling or disabling
        // shows up as a field change.
        var prev = await db.AccessRules
            .AsNoTracking()
            .Include(p => p.ResourceAccesses)
            .Include(p => p.Permissions)
            .FirstOrDefaultAsync(p => p.Id == id, cancellationToken);

        await decorated.UpdateStatus(id, enable, userName, cancellationToken);

        var rule = await db.AccessRules
            .AsNoTracking()
            .Include(p => p.ResourceAccesses)
            .Include(p => p.Permissions)
            .FirstOrDefaultAsync(p => p.Id == id, cancellationToken);

        var structure = await query.GetStructure(cancellationToken);
        var difference = EnrichAuditParameters(structure, rule!, prev);

        if (difference.Prev.NotEmpty() || difference.Curr.NotEmpty())
        {
            await securityAuditService.LogInfo(new SecurityLogArguments<SecurityLoggableAction>
            {
                Action = SecurityLoggableAction.AccessRuleChanged,
                ActionResult = AuditOperationResult.Success,
                Resource = "Access-rule",
                ResourceId = id.ToString(),
                CurrentValue = difference.Curr,
                PreviousValue = difference.Prev
            }, cancellationToken);
        }
    }

    public Task EnsureNotifyToUpdateProfiles(CancellationToken cancellationToken = default)
    {
        // Passed straight through without an audit entry.
        return decorated.EnsureNotifyToUpdateProfiles(cancellationToken);
    }

    /// <summary>
    /// Builds the audit payload from four diff sources. These are the rule's own fields, its user
    /// filters, its permissions and its resource accesses grouped by type. Permission and resource
    /// diffs are first renamed to catalog titles.
    /// </summary>
    private static Difference EnrichAuditParameters(AccessRuleStructureViewModel catalogs, AccessRule current, AccessRule? prev = null)
    {
        var difference = Difference.Create;

        var permissionDifferenceDiffs = current.ComputeDifferences(prev);
        var userDifferenceDiffs = current.UserFilters.ComputeDifferences(prev?.UserFilters);
        var accessRuleDifferenceDiffs = current.Permissions.ComputeDifferences(prev?.Permissions);

        // Resource types from both snapshots are included. A type whose accesses were all removed
        // is still compared, with an empty current set.
        var resourceTypes = prev is not null
            ? current.ResourceAccesses.Select(p => p.AccessRuleResourceType)
                .Union(prev.ResourceAccesses.Select(p => p.AccessRuleResourceType))
                .Distinct().ToArray()
            : current.ResourceAccesses.Select(p => p.AccessRuleResourceType)
                .Distinct().ToArray();

        var resourceDifferenceDiffs = new Dictionary<AccessRuleResourceType, IReadOnlyCollection<DifferenceDto>>(resourceTypes.Length);

        foreach (var resourceType in resourceTypes)
        {
            var currentWithResourceType = current.ResourceAccesses.Where(p => p.AccessRuleResourceType == resourceType)
                .ToArray();

            var prevWithResourceType = prev?.ResourceAccesses.Where(p => p.AccessRuleResourceType == resourceType)
                .ToArray();

            // Each type is diffed on its own. When there is no previous rule, the previous set
            // passed in is null.
            resourceDifferenceDiffs[resourceType] = currentWithResourceType.ComputeDifferences(prevWithResourceType);
        }

        // The rule-field and user-filter diffs are applied unchanged, under their original
        // parameter names.
        foreach (var diff in permissionDifferenceDiffs.Concat(userDifferenceDiffs))
        {
            difference.Apply(diff);
        }

        foreach (var d in accessRuleDifferenceDiffs)
        {
            var diff = d;
            // The lookups run before NewValue is overwritten below, because they read the
            // permission key held in PreviousValue and NewValue.
            var prevPermission = catalogs.ModulePermissions.SelectMany(x => x.Permissions).FirstOrDefault(x => x.PermissionKey == diff.PreviousValue);
            var currentPermission = catalogs.ModulePermissions.SelectMany(x => x.Permissions).FirstOrDefault(x => x.PermissionKey == diff.NewValue);

            // The current title is used first, then the previous one. If neither key is in the
            // catalog, string.Join turns the null into an empty string, giving "Permission → ".
            diff.ParameterName = string.Join(" → ", "Permission", currentPermission?.Title ?? prevPermission?.Title);

            // Permissions are logged as switched on or off. Added becomes "Enabled" and Deleted
            // becomes "Disabled"; any other diff type throws.
            var newValue = diff.Type switch
            {
                DifferenceType.Added => "Enabled",
                DifferenceType.Deleted => "Disabled",
                _ => throw new UnreachableException()
            };

            diff.NewValue = newValue;

            difference.Apply(diff);
        }

        foreach (var (resourceType, differenceDtos) in resourceDifferenceDiffs)
        {
            foreach (var d in differenceDtos)
            {
                var diff = d;
                // Resource diffs whose id has no title in the catalogs are left out of the audit.
                if (TryFindResourceTitle(diff.ParameterName, resourceType, catalogs, out var title))
                {
                    diff.ParameterName = title;

                    difference.Apply(diff);
                }
            }
        }

        return difference;
    }

    /// <summary>
    /// Turns a resource id into a display label. Map resources are searched in the hierarchy tree
    /// by Guid, and all other types are searched in the flat module catalogs.
    /// </summary>
    private static bool TryFindResourceTitle(string resourceId, AccessRuleResourceType resourceType, AccessRuleStructureViewModel catalogs, out string? result)
    {
        result = null;
        (string resourceTypeTitle, string resourceTitle)? res = default!;

        switch (resourceType)
        {
            // For a Map resource, every root under every sub-resource of the Map hierarchy is
            // searched, and the search stops at the first match.
            case AccessRuleResourceType.Map when Guid.TryParse(resourceId, out var resourceHierarchyLeafId):
            {
                var hierarchy = catalogs.ModuleResourcesHierarchy
                    .FirstOrDefault(p => p.Type == resourceType);

                // With no Map hierarchy in the catalogs, the title cannot be found.
                if (hierarchy is null) return false;

                foreach (var node in hierarchy.SubResources)
                {
                    var found = false;

                    foreach (var root in node.Resources)
                    {
                        found = TryFindHierarchyResourceTitle(root, resourceHierarchyLeafId, out var r);

                        if (!found) continue;

                        res = (hierarchy.Title, r);

                        break;
                    }

                    // Ends the outer loop once the inner loop has found a match. If nothing
                    // matches, res stays null and the method returns false.
                    if (found) break;
                }

                break;
            }
            // A Map id that does not parse as a Guid cannot be found in the tree.
            case AccessRuleResourceType.Map:
                return false;
            default:
            {
                // Every catalog entry of the given type is flattened, and each keeps the title of
                // its resource group. The entry is matched by its string id.
                var viewModel = catalogs.ModuleResources.SelectMany(p => p.Resources)
                    .Where(p => p.Type == resourceType)
                    .SelectMany(p => p.Catalog.Select(x => new { Resource = x, ResourceTypeTitle = p.Title }))
                    .FirstOrDefault(p => p.Resource.Id == resourceId);

                if (viewModel is null) return false;

                res = (viewModel.ResourceTypeTitle, viewModel.Resource.Title);

                break;
            }
        }

        if (res.HasValue)
        {
            // Example: type title "Reports", a blank resource title and id "42" give "Reports →
            // “-” (ID: 42)".
            result = $"{res.Value.resourceTypeTitle} → “{(string.IsNullOrWhiteSpace(res.Value.resourceTitle) ? "-" : res.Value.resourceTitle)}” (ID: {resourceId})";
        }

        return res.HasValue;
    }

    /// <summary>
    /// Iterative depth-first search with an explicit stack, which avoids recursion depth limits.
    /// The root is checked before the loop starts.
    /// </summary>
    private static bool TryFindHierarchyResourceTitle(MapTreeNode root, Guid resourceId, out string? result)
    {
        result = null;

        if (root.Id == resourceId)
        {
            result = root.Title;

            return true;
        }

        var nodesStack = new Stack<MapTreeNode>();

        nodesStack.Push(root);

        while (nodesStack.Count > 0)
        {
            var node = nodesStack.Pop();

            if (node.Id == resourceId)
            {
                result = node.Title;

                return true;
            }

            // Children are pushed in order, so the last child is popped and searched first. The
            // first match found in that order is returned.
            foreach (var child in node.Children)
            {
                nodesStack.Push(child);
            }
        }

        return false;
    }

    /// <summary>
    /// Collects the audit output. Although the struct is readonly, its two JsonObject references
    /// are shared, so Apply changes the objects in place. A later diff with the same parameter name
    /// overwrites an earlier one.
    /// </summary>
    private readonly record struct Difference(JsonObject Prev, JsonObject Curr)
    {
        /// <summary>
        /// Each read of this property creates a new pair of empty objects.
        /// </summary>
        public static Difference Create => new(new JsonObject(), new JsonObject());

        /// <summary>
        /// Added writes only the current value, Deleted writes only the previous value, and
        /// Modified writes both under the same key. Any other diff type throws.
        /// </summary>
        public void Apply(DifferenceDto difference)
        {
            if (difference.Type == DifferenceType.Added)
            {
                Curr[difference.ParameterName] = difference.NewValue;
            }
            else if (difference.Type == DifferenceType.Modified)
            {
                Curr[difference.ParameterName] = difference.NewValue;
                Prev[difference.ParameterName] = difference.PreviousValue;
            }
            else if (difference.Type == DifferenceType.Deleted)
            {
                Prev[difference.ParameterName] = difference.PreviousValue;
            }
            else
            {
                throw new NotImplementedException($"Difference type {difference.Type} is not implemented");
            }
        }
    }
}

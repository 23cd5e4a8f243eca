/*
 * Decides which property templates a user may read, and reports the state of each referenced
 * template. ResolveAllowedAsync narrows the requested ids in three stages. First it applies access
 * rules to the template ids. Next it drops templates bound to an org structure when the user
 * cannot view the org structure. Last it drops templates whose linked data set is not readable.
 * Each stage returns early once nothing is left, so the later database and access queries are
 * skipped. ResolveReferencesAsync loads the templates that still exist, passes only those to
 * ResolveAllowedAsync, and labels each requested id as deleted, inaccessible or available.
 */
using WelveLia.Extensions;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using WelveLia.Application.Interfaces.Core.Security;
using WelveLia.Common.Extensions;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.InputModels.RegulationTemplates;
using WelveLia.Services.Interfaces;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.Shared.Enums;

namespace WelveLia.Services;

public sealed class PropertyTemplateAccessResolver(PSDatabaseContext dbContext,
    IAccessEvaluationService accessEvaluationService) : IPropertyTemplateAccessResolver
{
    public async Task<HashSet<int>> ResolveAllowedAsync(
        IReadOnlyCollection<int> propertyTemplateIds,
        UserDto user,
        CancellationToken cancellationToken = default)
    {
        if (propertyTemplateIds.Count == 0)
        {
            return [];
        }

        // Ids are converted with the invariant culture so their string form does not depend on the
        // current thread culture.
        var readableTemplateIds = await accessEvaluationService.FilterReadableResources<int>(
            user,
            AccessRuleResourceType.PropertyTemplate,
            propertyTemplateIds.Select(value => value.ToString(CultureInfo.InvariantCulture)),
            false,
            cancellationToken);
        // This set is narrowed in place by every later stage and is itself the returned result.
        var readableTemplateIdsSet = readableTemplateIds.ToHashSet();

        if (readableTemplateIdsSet.Count == 0)
        {
            return readableTemplateIdsSet;
        }

        // Only templates tied to an org structure template are looked up, so the org-structure
        // permission check runs only when at least one such template is present.
        var orgStructureTemplateIds = await dbContext.PropertyTemplates
            .AsNoTracking()
            .Where(template => readableTemplateIdsSet.Contains(template.Id)
                               && template.OrgStructureTemplate != null)
            .Select(template => template.Id)
            .ToListAsync(cancellationToken);

        if (orgStructureTemplateIds.Count > 0)
        {
            var canViewOrgStructure = await accessEvaluationService.CanViewOrgStructureAsync(user, cancellationToken);

            if (!canViewOrgStructure)
            {
                // Example: readable {1,2,3}, org-structure templates {2}, and no permission leaves
                // {1,3}.
                readableTemplateIdsSet.ExceptWith(orgStructureTemplateIds);

                if (readableTemplateIdsSet.Count == 0)
                {
                    return readableTemplateIdsSet;
                }
            }
        }

        // Maps each remaining template that is linked to a data set to that data set's id.
        // Templates without such a link are absent from the map and pass the final filter
        // untouched.
        var catalogByTemplateId = await dbContext.PropertyTemplates
            .AsNoTracking()
            .Where(template => readableTemplateIdsSet.Contains(template.Id) && template.DataSetPropertyTemplate != null)
            .Select(template => new
            {
                template.Id,
                CatalogId = template.DataSetPropertyTemplate!.DataSetId
            })
            .ToDictionaryAsync(item => item.Id, item => item.CatalogId, cancellationToken);

        if (catalogByTemplateId.Count == 0)
        {
            return readableTemplateIdsSet;
        }

        // Several templates can share one data set, so duplicates are removed before the access
        // check.
        var uniqueCatalogIds = catalogByTemplateId.Values.Distinct().ToList();

        var readableCatalogIds = await accessEvaluationService.FilterReadableResources<Guid>(
            user,
            AccessRuleResourceType.DataSet,
            uniqueCatalogIds.Select(catalogId => catalogId.ToString()),
            false,
            cancellationToken);
        var readableCatalogIdsSet = readableCatalogIds.ToHashSet();

        // Example: map {1→A, 3→B} with readable data sets {A} removes 3 and keeps 1. A template 4
        // that is not in the map stays.
        readableTemplateIdsSet.RemoveWhere(templateId =>
            catalogByTemplateId.TryGetValue(templateId, out var catalogId) && !readableCatalogIdsSet.Contains(catalogId));

        return readableTemplateIdsSet;
    }

    public async Task<IReadOnlyList<PropertyReferenceStatus>> ResolveReferencesAsync(
        IReadOnlyCollection<int> propertyTemplateIds,
        UserDto user,
        CancellationToken cancellationToken = default)
    {
        if (propertyTemplateIds.Count == 0)
        {
            return Array.Empty<PropertyReferenceStatus>();
        }

        // Duplicate ids collapse so each one yields exactly one status, in the order it first
        // appeared.
        var distinctIds = propertyTemplateIds.Distinct().ToList();

        var existingById = await dbContext.PropertyTemplates
            .AsNoTracking()
            .Where(template => distinctIds.Contains(template.Id))
            .Select(template => new
            {
                template.Id,
                template.Name,
                template.DisplayName
            })
            .ToDictionaryAsync(item => item.Id, item => item, cancellationToken);

        // Only ids that exist are checked, so missing templates are reported as Deleted rather
        // than NoAccess.
        var allowedIds = await ResolveAllowedAsync(existingById.Keys.ToList(), user, cancellationToken);

        return distinctIds
            .Select(id =>
            {
                if (!existingById.TryGetValue(id, out var template))
                {
                    return new PropertyReferenceStatus(id, PropertyReferenceAvailability.Deleted, null);
                }

                if (!allowedIds.Contains(id))
                {
                    return new PropertyReferenceStatus(id, PropertyReferenceAvailability.NoAccess, null);
                }

                // Falls back to Name when DisplayName is null or empty.
                var displayName = string.IsNullOrEmpty(template.DisplayName) ? template.Name : template.DisplayName;

                return new PropertyReferenceStatus(id, PropertyReferenceAvailability.Available, displayName);
            })
            .ToList();
    }
}

/*
 * Checks whether each property template a matrix references still exists, is visible to the given
 * user and holds only single values. Both public methods first build three id sets through one
 * shared loader, which queries the template repository twice and asks the access resolver once.
 * They then classify ids with the same static rule. ResolveAllAsync returns a verdict per
 * referenced id, while DetermineBlockedReasonAsync returns only the first issue found.
 */
using WelveLia.Application.Interfaces;
using WelveLia.Application.Interfaces.Matrix;
using WelveLia.Domain.ProcessModeling.Entities.Configuration;
using WelveLia.Domain.ProcessModeling.Entities.Matrix;
using WelveLia.Services.Interfaces;
using WelveLia.Services.Interfaces.Core.Identity.Users;

namespace WelveLia.Services.Matrix;
using Matrix = WelveLia.Domain.ProcessModeling.Entities.Matrix.Matrix;

public class MatrixPropertyAvailabilityService : IMatrixPropertyAvailabilityService
{
    private IUnitOfWork _unitOfWork;

    private IPropertyTemplateAccessResolver _propertyTemplateAccessResolver;

    public MatrixPropertyAvailabilityService(IUnitOfWork unitOfWork,
        IPropertyTemplateAccessResolver propertyTemplateAccessResolver)
    {
        _unitOfWork                  = unitOfWork;
        _propertyTemplateAccessResolver = propertyTemplateAccessResolver;
    }

    public async Task<Dictionary<int, PropertyAvailabilityIssue?>> ResolveAllAsync(Matrix matrix, UserDto user,
        CancellationToken cancellationToken)
    {
        var context = await LoadAvailabilitySetsAsync(matrix, user, cancellationToken);

        var result = new Dictionary<int, PropertyAvailabilityIssue?>();
        // An id referenced in several slots is written again with the same verdict, because
        // Resolve depends only on the id and context, so the result holds one entry per distinct
        // id and null marks a usable template.
        ResolveAndStore(matrix.RowPropertyTemplateId,    context, result);
        ResolveAndStore(matrix.ColumnPropertyTemplateId, context, result);
        ResolveAndStore(matrix.CellPropertyTemplateId,   context, result);

        foreach (var additional in matrix.AdditionalProperties)
            ResolveAndStore(additional.PropertyTemplateId, context, result);

        return result;
    }

    public async Task<PropertyAvailabilityIssue?> DetermineBlockedReasonAsync(Matrix matrix, UserDto user,
        CancellationToken cancellationToken)
    {
        var context = await LoadAvailabilitySetsAsync(matrix, user, cancellationToken);

        // Slots are checked in the order row, column, cell, then additional properties. For
        // example, a missing column template and an inaccessible cell template yield Deleted. If
        // no slot has an issue, FirstOrDefault ends the chain with null.
        return Resolve(matrix.RowPropertyTemplateId, context)
               ?? Resolve(matrix.ColumnPropertyTemplateId, context)
               ?? Resolve(matrix.CellPropertyTemplateId, context)
               ?? matrix.AdditionalProperties
                   .Select(p => Resolve(p.PropertyTemplateId, context))
                   .FirstOrDefault(issue => issue is not null);
    }

    private async Task<AvailabilityContext> LoadAvailabilitySetsAsync(Matrix matrix, UserDto user,
        CancellationToken cancellationToken)
    {
        var referencedTemplateIds = CollectReferencedPropertyTemplateIds(matrix);

        // With no referenced ids, no query runs; the empty sets are never read, because every slot
        // id is null and Resolve returns early.
        if (referencedTemplateIds.Count == 0)
            return new AvailabilityContext(new HashSet<int>(), new HashSet<int>(), new HashSet<int>());

        var existing = await _unitOfWork.PropertyTemplates.FindAsync(p => referencedTemplateIds.Contains(p.Id),
            cancellationToken);
        var existingIds = existing.Select(p => p.Id).ToHashSet();

        // A template is multi-valued if IsMulti is set, its data set template allows unlimited
        // output values, or its org structure template multiplies values.
        var multiValuedTemplates = await _unitOfWork.PropertyTemplates.FindAsync(
            p => referencedTemplateIds.Contains(p.Id)
                 && (p.IsMulti
                     || (p.DataSetPropertyTemplate != null && p.DataSetPropertyTemplate.UnlimitedOutputValues)
                     || (p.OrgStructureTemplate != null && p.OrgStructureTemplate.MultiplyValues)),
            cancellationToken);
        var multiValueIds = multiValuedTemplates.Select(p => p.Id).ToHashSet();

        // Access is asked for all referenced ids, even ones not found above, which is harmless
        // because Resolve reports Deleted before checking access.
        var accessibleIds = await _propertyTemplateAccessResolver.ResolveAllowedAsync(
            referencedTemplateIds,
            user,
            cancellationToken);

        return new AvailabilityContext(existingIds, accessibleIds, multiValueIds);
    }

    private static PropertyAvailabilityIssue? Resolve(int? propertyTemplateId, AvailabilityContext context)
    {
        // Precedence is Deleted, then AccessDenied, then MultiValueNotSupported, so an
        // inaccessible multi-valued template reports AccessDenied.
        if (propertyTemplateId is not { } id)
            return null;

        if (!context.ExistingIds.Contains(id))
            return PropertyAvailabilityIssue.Deleted;

        if (!context.AccessibleIds.Contains(id))
            return PropertyAvailabilityIssue.AccessDenied;

        return context.MultiValueIds.Contains(id)
            ? PropertyAvailabilityIssue.MultiValueNotSupported
            : null;
    }

    /// <summary>
    /// Собирает набор идентификаторов шаблонов свойств, на которые ссылается матрица.
    /// </summary>
    public static IReadOnlyCollection<int> CollectReferencedPropertyTemplateIds(Matrix matrix)
    {
        // Empty slots are dropped and repeats removed. For example, row 3, column null, cell 3 and
        // one additional property on 7 give [3, 7].
        return new[]
            {
                matrix.RowPropertyTemplateId,
                matrix.ColumnPropertyTemplateId,
                matrix.CellPropertyTemplateId
            }
            .Concat(matrix.AdditionalProperties.Select(p => p.PropertyTemplateId))
            .Where(id => id.HasValue)
            .Select(id => id!.Value)
            .Distinct()
            .ToList();
    }

    private static void ResolveAndStore(int? propertyTemplateId, AvailabilityContext context,
        Dictionary<int, PropertyAvailabilityIssue?> result)
    {
        // An empty slot adds no key, so the result can have fewer keys than slots.
        if (propertyTemplateId is not { } id)
            return;

        result[id] = Resolve(id, context);
    }

    /// <summary>
    /// Built once per call by LoadAvailabilitySetsAsync and only read by Resolve.
    /// </summary>
    private sealed record AvailabilityContext(
        IReadOnlySet<int> ExistingIds,
        IReadOnlySet<int> AccessibleIds,
        IReadOnlySet<int> MultiValueIds);
}

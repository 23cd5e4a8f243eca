/*
 * Lists catalogs for an external API caller. Catalogs are data sets with no org structure that are
 * not business-role tables, and only those the user may read are listed, one page at a time.
 * GetCatalogsAsync loads every matching id in a fixed order and asks the access service which of
 * them are readable. It keeps the readable ids in their original order, cuts out the requested
 * page, and only then loads full metadata for those few ids. The optional request Id narrows the
 * list to a single catalog.
 */
using Microsoft.EntityFrameworkCore;
using WelveLia.Application.DTOs.ExternalApi.V1;
using WelveLia.Application.Interfaces.Core.Security;
using WelveLia.Application.Interfaces.ExternalApi;
using WelveLia.Domain.ProcessModeling.Entities.DataSets;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.Shared.Enums;

namespace WelveLia.Services.ExternalApi.V1;

public sealed partial class CatalogsQueryService : ICatalogsQueryService
{
    private readonly PSDatabaseContext _dbContext;
    private readonly IAccessEvaluationService _accessEvaluationService;

    public CatalogsQueryService(
        PSDatabaseContext dbContext,
        IAccessEvaluationService accessEvaluationService)
    {
        _dbContext = dbContext;
        _accessEvaluationService = accessEvaluationService;
    }

    public async Task<CatalogListResponse> GetCatalogsAsync(
        CatalogListRequest request,
        UserDto user,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(user);

        var orderedIds = await LoadOrderedIdsAsync(request.Id, cancellationToken);
        // When no catalog matches the filter, the method returns early without calling the access
        // service.
        if (orderedIds.Length == 0)
        {
            return CatalogListResponse.Empty;
        }

        // Ids are passed to the access service as strings, and its answer is turned into a set
        // that is used only for membership checks.
        var readableIds = (await _accessEvaluationService.FilterReadableResources<Guid>(
            user,
            AccessRuleResourceType.Catalogs,
            orderedIds.Select(id => id.ToString()),
            isTreeOperation: false,
            cancellationToken: cancellationToken)).ToHashSet();

        // Filtering orderedIds, rather than the readable set, keeps the database order that
        // FilterCatalogs produced.
        var readableOrderedIds = orderedIds
            .Where(readableIds.Contains)
            .ToArray();

        // The total counts every readable catalog before paging is applied.
        var totalCount = readableOrderedIds.Length;
        // Pages are 1-based; for example, Page 3 with PageSize 20 skips 40 ids and takes ids 41 to
        // 60.
        var pageIds = readableOrderedIds
            .Skip((request.Page - 1) * request.PageSize)
            .Take(request.PageSize)
            .ToArray();

        // A page past the end returns no items but still reports the full readable count, and the
        // metadata query is skipped.
        if (pageIds.Length == 0)
        {
            return new CatalogListResponse
            {
                Items = [],
                TotalCount = totalCount
            };
        }

        var catalogs = await LoadMetadataAsync(pageIds, cancellationToken);
        var items = catalogs.Select(catalog => new CatalogDto
        {
            Id = catalog.Id.ToString(),
            Name = catalog.Name,
            Description = catalog.Description,
            Tags = catalog.Tags,
            IsHierarchical = catalog.IsHierarchical,
            Fields = catalog.Fields
                .OrderBy(field => field.DisplayOrder)
                .ThenBy(field => field.Name)
                .Select(field => new CatalogFieldDto
                {
                    Name = field.Name,
                    DisplayName = field.Alias,
                    Type = field.DataType,
                    IsRequired = field.IsRequired,
                    IsUnique = field.IsUnique,
                    IsPrimaryKey = field.IsPrimaryKey,
                    IsMainField = field.IsMain,
                    ListValues = field.DataType is "list"
                        ? field.AllowedValues ?? []
                        : null
                })
                .ToArray()
        }).ToArray();

        return new CatalogListResponse
        {
            Items = items,
            TotalCount = totalCount
        };
    }

    private async Task<Guid[]> LoadOrderedIdsAsync(
        Guid? catalogId,
        CancellationToken cancellationToken)
    {
        return await FilterCatalogs(catalogId)
            .Select(dataSet => dataSet.Id)
            .ToArrayAsync(cancellationToken);
    }

    private sealed record CatalogMetadata(Guid Id, string Name, string? Description, IReadOnlyList<string> Tags,
        bool IsHierarchical, List<DataSetField> Fields);

    /// <summary>
    /// The page's catalogs with their fields and tag names, in the order of <paramref name="ids"/>.
    /// </summary>
    private async Task<CatalogMetadata[]> LoadMetadataAsync(Guid[] ids, CancellationToken cancellationToken)
    {
        // The query does not keep the order of ids, so results are keyed by id for the reordering
        // below.
        var dataSets = await _dbContext.DataSets.AsNoTracking()
            .Include(d => d.Fields).Include(d => d.Tags).Include(d => d.ChildRelationships)
            .Where(d => ids.Contains(d.Id))
            .ToDictionaryAsync(d => d.Id, cancellationToken);
        // The data sets are put back into page order, and any id whose data set is no longer found
        // is dropped, so a page can come back shorter than PageSize.
        return ids.Where(dataSets.ContainsKey).Select(id => dataSets[id])
            .Select(d => new CatalogMetadata(d.Id, d.Name, d.Description, d.Tags.Select(t => t.Name).ToArray(), d.IsHierarchy, d.Fields))
            .ToArray();
    }

    private IQueryable<DataSet> FilterCatalogs(Guid? catalogId)
    {
        return _dbContext.DataSets
            .AsNoTracking()
            .Where(dataSet => dataSet.OrgStructureId == null)
            .Where(dataSet => dataSet.IsBusinessRoleRelatedTable == false)
            .Where(dataSet => catalogId == null || dataSet.Id == catalogId)
            .OrderBy(dataSet => dataSet.DisplayOrder ?? int.MaxValue)
            .ThenBy(dataSet => dataSet.Name)
            .ThenBy(dataSet => dataSet.Id);
    }
}

/*
 * Computes the data needed to fork a map branch. It loads the parent branch's aggregate and
 * flattens every node property together with its node id and type. It then validates those
 * properties against property templates taken from the branch's newest published version. The
 * validation result goes into a preview for the caller and, through the actualization builder,
 * into a context that also records the parent version, user and creation time. BuildForkCacheKey
 * formats a colon-separated key from the prefix, user, map and parent branch.
 */
using Microsoft.EntityFrameworkCore;
using WelveLia.Application.DTOs.ProcessModeling.Validation;
using WelveLia.Application.DTOs.ProcessModeling.Versioning;
using WelveLia.Domain.ProcessModeling.Aggregates;
using WelveLia.Domain.ProcessModeling.Enums;
using WelveLia.Domain.ProcessModeling.Events;
using WelveLia.Domain.ProcessModeling.Interfaces;
using WelveLia.Infrastructure.Persistence.Context;

namespace WelveLia.Services.ProcessModeling.Map;

public class CalculateForkDataService(
    IAggregateRepository<MapAggregate> aggregateRepository,
    IPropertyValidationService propertyValidationService,
    PSDatabaseContext dbContext
) : ICalculateForkDataService
{
    private const string ForkOperationCacheKeyPrefix = "fork-operation";

    /// <summary>
    /// Defaults to 30 minutes; the preview reports it as whole seconds, for example 1800.
    /// </summary>
    public TimeSpan ForkOperationTtl { get; init; } = TimeSpan.FromMinutes(30);

    public async Task<(ForkBranchPreviewDto Preview, ForkBranchContext Context)> CalculateForkDataAsync(
        Guid mapId,
        Guid parentBranchId,
        Guid userId,
        CancellationToken cancellationToken)
    {
        // Passing long.MaxValue as the version bound loads the branch with no upper version cap.
        MapAggregate mapAggregate = await aggregateRepository.LoadAsync(mapId, parentBranchId, long.MaxValue, cancellationToken);

        // A null aggregate, or a node whose Properties is null, yields an empty list rather than
        // an exception.
        List<PropertyWithNodeContext> propertiesFromOperations = mapAggregate?.Nodes.SelectMany(node => node.Properties?.Select(prop => new PropertyWithNodeContext
        {
            NodeId = node.NodeId,
            NodeType = node.Type,
            Property = prop
        }) ?? Array.Empty<PropertyWithNodeContext>()).ToList() ?? [];

        PropTemplateValidationDto[] materializedTemplates = await LoadPropTemplatesFromSnapshots(mapId, parentBranchId, cancellationToken);

        PropertyValidationResultDto propertyValidation = await propertyValidationService.ValidatePropertiesAsync(
            propertiesFromOperations,
            materializedTemplates,
            cancellationToken);

        var preview = new ForkBranchPreviewDto
        {
            MapId = mapId,
            ParentBranchId = parentBranchId,
            ExpiresInSeconds = (int)ForkOperationTtl.TotalSeconds,
            PropertyValidation = propertyValidation
        };

        PropertyActualizationData propertyActualizationData = new PropsActualizationDataBuilder(propertyValidation).Build();

        // ParentVersion falls back to 0 when no aggregate was loaded.
        var context = new ForkBranchContext
        {
            MapId = mapId,
            ParentBranchId = parentBranchId,
            ParentVersion = mapAggregate?.Version ?? 0,
            UserId = userId,
            CreatedAt = DateTimeOffset.UtcNow,
            PropertyActualizationData = propertyActualizationData
        };

        return (preview, context);
    }

    public string BuildForkCacheKey(Guid userId, Guid mapId, Guid parentBranchId)
    {
        // Because the user id comes first, two users forking the same branch get different keys,
        // while a repeat request by one user maps to the same key.
        return $"{ForkOperationCacheKeyPrefix}:{userId}:{mapId}:{parentBranchId}";
    }

    private async Task<PropTemplateValidationDto[]> LoadPropTemplatesFromSnapshots(Guid mapId, Guid branchId, CancellationToken ct)
    {
        // Picks the highest published version number whose source is this branch.
        PublishedVersionEntity? publishedVersion = await dbContext.PublishedVersions
            .AsNoTracking()
            .Where(pv => pv.MapId == mapId && pv.SourceBranchId == branchId)
            .OrderByDescending(pv => pv.PublishedVersionNumber)
            .FirstOrDefaultAsync(ct);

        if (publishedVersion is null)
        {
            // Without a published version, validation runs against an empty template set.
            return [];
        }

        // Snapshots are filtered by version number and map, not by branch. Several snapshots of
        // one template collapse to the one with the latest SnapshotCreatedAt.
        PropTemplateValidationDto[] templates = await dbContext.PropertyTemplateSnapshots
            .AsNoTracking()
            .Where(s => s.PublishedVersionNumber == publishedVersion.PublishedVersionNumber)
            .Where(s => s.MapId == mapId)
            .GroupBy(s => s.PropertyTemplateId)
            .Select(group => group
                .OrderByDescending(s => s.SnapshotCreatedAt)
                .Select(s => new PropTemplateValidationDto
                {
                    Name = s.Name,
                    TypeId = s.TypeId,
                    DisplayName = s.DisplayName,
                    TemplateId = s.PropertyTemplateId,
                    GroupId = s.PropertyTemplateGroupId
                })
                .First())
            .ToArrayAsync(ct);

        return templates;
    }
}

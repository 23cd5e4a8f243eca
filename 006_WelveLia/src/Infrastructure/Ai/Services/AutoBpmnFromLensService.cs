/*
 * Builds a process map for one lens of a business process by mining its full event log, then makes
 * that map the lens's reference. GenerateAsync resolves the lens and reads its traces over a fixed
 * all-time range. It mines a directly-follows graph, turns it into an Inductive Miner tree and
 * then a BPMN graph, and converts the graph into layout commands. It then creates a map, applies
 * the commands to the draft, publishes it and collapses leftover drafts. BindAndCleanupAsync then
 * points the business process or object type at the new map through the shared dbContext and
 * soft-deletes a replaced draft map. Expected failures come back as AutoBpmnResult.Fail rather
 * than as exceptions.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using WelveLia.AI.Services.BusinessProcesses;
using WelveLia.AI.Services.Graph;
using WelveLia.Application.Commands.Map;
using WelveLia.Domain.Core.Telemetry.Entities;
using WelveLia.Services.Interfaces.Telemetry;
using WelveLia.Mining.Abstractions;
using WelveLia.Mining.Models;
using WelveLia.Services.ProcessModeling.Map;

namespace WelveLia.Infrastructure.Ai.Services;

/// <summary>
/// Строит эталонную карту процесса автоматически: DFG на журнале линзы,
/// DFG → дерево Inductive Miner → BPMN-граф, раскладка, создание карты,
/// публикация черновика и привязка линзы к построенной карте.
/// </summary>
public sealed class AutoBpmnFromLensService : IAutoBpmnFromLensService
{
    private readonly IIntentMapResolver intentMapResolver;
    private readonly IOcelEventStore ocelEventStore;
    private readonly IMiningDiscoveryService discoveryService;
    private readonly IMapApplicationService mapService;
    private readonly IBpmnReferenceLayoutService referenceLayoutService;
    /// <summary>
    /// Used only by BindAndCleanupAsync to update a BusinessProcess or ObjectTypeDefinition row and
    /// save it.
    /// </summary>
    private readonly WelveLia.AI.Persistence.AiDbContext dbContext;
    private readonly ILogger<AutoBpmnFromLensService> logger;
    private readonly ITtvMilestoneRecorder ttvMilestoneRecorder;
    /// <summary>
    /// One more than MaxEventsForFull; passed as the read limit to GetLensTracesAsync.
    /// </summary>
    private const int LensReadLimit = 500_001;
    /// <summary>
    /// Upper bound on the total event count across all traces; a larger log fails generation
    /// instead of being mined.
    /// </summary>
    private const int MaxEventsForFull = 500_000;

    public AutoBpmnFromLensService(
        IIntentMapResolver intentMapResolver,
        IOcelEventStore ocelEventStore,
        IMiningDiscoveryService discoveryService,
        IMapApplicationService mapService,
        IBpmnReferenceLayoutService referenceLayoutService,
        WelveLia.AI.Persistence.AiDbContext dbContext,
        ILogger<AutoBpmnFromLensService> logger,
        ITtvMilestoneRecorder ttvMilestoneRecorder)
    {
        this.intentMapResolver = intentMapResolver;
        this.ocelEventStore = ocelEventStore;
        this.discoveryService = discoveryService;
        this.mapService = mapService;
        this.referenceLayoutService = referenceLayoutService;
        this.dbContext = dbContext;
        this.logger = logger;
        this.ttvMilestoneRecorder = ttvMilestoneRecorder;
    }

    /// <summary>
    /// Returns a failed result for an unconfigured lens, an empty log, a log over the size limit or
    /// an empty model; otherwise returns the new map, its branch, node counts and any soft-deleted
    /// previous map id.
    /// </summary>
    public async Task<AutoBpmnResult> GenerateAsync(
        Guid businessProcessId,
        string objectType,
        double noiseThreshold,
        WelveLia.Services.Interfaces.Core.Identity.Users.UserDto user,
        WelveLia.Application.DTOs.Core.Identity.ShortUserDto shortUser,
        CancellationToken cancellationToken = default)
    {
        var resolution = await intentMapResolver.ResolveAsync(businessProcessId, objectType, cancellationToken);
        // This check sits outside the try block, so exceptions thrown by ResolveAsync reach the
        // caller instead of becoming a failed result.
        if (!resolution.IsConfigurableLens)
        {
            return AutoBpmnResult.Fail(
                $"Линза '{objectType}' не сконфигурена (нет ObjectTypeDefinition) — эталон вешать некуда.");
        }

        // Null, blank or "Case" in any casing is treated as the Case lens, so "case" and "" both
        // read traces under "Case".
        var isCaseLens = string.IsNullOrWhiteSpace(objectType)
                         || string.Equals(objectType, "Case", StringComparison.OrdinalIgnoreCase);
        var effectiveType = isCaseLens ? "Case" : objectType;

        try
        {
            // Reads from FullRangeFrom to FullRangeTo without attributes, because only the event
            // sequences feed discovery.
            var traces = await ocelEventStore.GetLensTracesAsync(
                businessProcessId, effectiveType, FullRangeFrom, FullRangeTo,
                PeriodScopeMode.Calendar, LensReadLimit,
                includeAttributes: false, cancellationToken);

            if (traces.Count == 0)
            {
                return AutoBpmnResult.Fail(
                    $"В журнале нет трасс линзы '{effectiveType}' — нечего майнить.");
            }

            // Example: two traces of 300,000 events sum to 600,000, which exceeds 500,000, so the
            // method fails here before mining.
            if (traces.Sum(trace => trace.Events.Count) > MaxEventsForFull)
            {
                return AutoBpmnResult.Fail(
                    $"Журнал линзы '{effectiveType}' больше {MaxEventsForFull:N0} " +
                    $"событий — автоматический эталон строится только по журналу целиком.");
            }

            var dfg = discoveryService.BuildDfg(traces);
            var aggregates = DirectlyFollowsAggregates.FromDfg(dfg);
            // A threshold of 0.2 yields options with that threshold and MinActivityFrequency 1;
            // zero or a negative value passes null options to the miner.
            var options = noiseThreshold > 0
                ? new InductiveMinerOptions(noiseThreshold, MinActivityFrequency: 1)
                : null;
            var discovered = discoveryService.DiscoverWithInductiveMiner(aggregates, options);

            var bpmnGraph = discoveryService.ToBpmnGraph(discovered.Tree);
            // Checked before any map is created, so an empty model never produces a map.
            if (bpmnGraph.Nodes.Count == 0)
            {
                return AutoBpmnResult.Fail($"По журналу линзы '{effectiveType}' модель не построилась.");
            }

            // Unstructured fallback regions are only logged; they do not stop generation.
            if (discovered.FlowerFallbackCount > 0)
            {
                logger.LogInformation(
                    "AutoBpmn: в модели линзы '{Lens}' {Count} неструктурированных участков — журнал не даёт о них утверждений о порядке шагов",
                    effectiveType, discovered.FlowerFallbackCount);
            }

            var title = isCaseLens ? "Эталон (авто)" : "Эталон (авто): " + effectiveType;
            var structureCommands = await referenceLayoutService.BuildCommandsAsync(
                bpmnGraph, title, cancellationToken);

            // The map must exist before the commands can be applied to its draft branch.
            var (mapId, branchId) = await mapService.CreateNewMapAsync(
                title, "bpmn", (byte)1,
                user.Id, shortUser, cancellationToken);

            // Draft contents are applied first, then published, then other drafts are collapsed
            // against the branch returned by the publish step.
            await mapService.ApplyBatchChangesToDraftAsync(
                user, mapId, branchId, structureCommands, true, cancellationToken);
            var published = await mapService.PublishDraftAsync(mapId, branchId, user.Id, cancellationToken);
            await mapService.CollapseRemainingDraftsAsync(mapId, user.Id, published.TargetBranchId, cancellationToken);

            // Binding runs after publishing, so the lens is pointed at a map that already has
            // published content; replaced is the soft-deleted old map id or null.
            var replaced = await BindAndCleanupAsync(
                businessProcessId, effectiveType, isCaseLens, mapId, resolution, user.Id, cancellationToken);

            await ttvMilestoneRecorder.RecordFirstOccurrence(
                businessProcessId, TtvMilestoneType.ReferenceModelAttached, cancellationToken);
            await ttvMilestoneRecorder.RecordFirstOccurrence(
                businessProcessId, TtvMilestoneType.StudioDiagramCreated, cancellationToken);

            // Activities are counted through BpmnGraphTypeMapper.IsActivity, and only exclusive
            // and parallel gateways count as gateways.
            var activities = bpmnGraph.Nodes.Count(node => BpmnGraphTypeMapper.IsActivity(node.Type));
            var gateways = bpmnGraph.Nodes.Count(node =>
                node.Type is BpmnNodeType.ExclusiveGateway or BpmnNodeType.ParallelGateway);
            logger.LogInformation(
                "AutoBpmn: BP={Bp} lens={Lens} → map={Map} (узлов={Nodes}, активностей={Acts}, шлюзов={Gws})",
                businessProcessId, effectiveType, mapId, bpmnGraph.Nodes.Count, activities, gateways);

            return new AutoBpmnResult(
                true, null, mapId, branchId, activities, gateways, bpmnGraph.Nodes.Count, true, replaced);
        }
        catch (Exception ex)
        {
            // Any exception after resolution, whether from reading, mining, map operations or
            // binding, is logged and turned into a failed result carrying its message.
            logger.LogWarning(ex, "AutoBpmn: генерация эталона для BP={Bp} линза={Lens} не удалась",
                businessProcessId, effectiveType);
            return AutoBpmnResult.Fail($"Генерация эталона не удалась: {ex.Message}");
        }
    }

    /// <summary>
    /// Привязывает линзу к построенной карте. Эталон Case — через
    /// BusinessProcess.IntentMapId; эталон не-Case линзы — через
    /// ObjectTypeDefinition. Прежняя карта-черновик, если она была
    /// и отличается от новой, мягко удаляется.
    /// </summary>
    private async Task<Guid?> BindAndCleanupAsync(
        Guid businessProcessId,
        string effectiveType,
        bool isCaseLens,
        Guid newMapId,
        IntentMapResolution previous,
        Guid userId,
        CancellationToken cancellationToken)
    {
        // The Case lens binds through the business process row; other lenses bind through the
        // object type definition matching the business process and type name.
        if (isCaseLens)
        {
            var businessProcess = await dbContext.BusinessProcesses
                .FirstOrDefaultAsync(item => item.Id == businessProcessId, cancellationToken);
            // A missing row leaves nothing changed, but SaveChangesAsync still runs.
            if (businessProcess != null)
            {
                businessProcess.IntentMapId = newMapId;
                businessProcess.UpdatedAt = DateTime.UtcNow;
            }
        }
        else
        {
            var definition = await dbContext.ObjectTypeDefinitions
                .FirstOrDefaultAsync(item => item.BusinessProcessId == businessProcessId
                                             && item.TypeName == effectiveType, cancellationToken);
            if (definition != null)
            {
                definition.IntentMapId = newMapId;
                // Only the non-Case branch marks the binding as a draft and stamps the generation
                // time.
                definition.IntentMapIsDraft = true;
                definition.IntentMapGeneratedAt = DateTime.UtcNow;
                definition.UpdatedAt = DateTime.UtcNow;
            }
        }

        // Saves the binding before any old map is removed.
        await dbContext.SaveChangesAsync(cancellationToken);

        // Example: previous draft map A and new map B means A is soft-deleted and A is returned; a
        // non-draft previous map, no previous map or the same id returns null.
        if (previous.IntentMapId is { } oldMapId
            && previous.IsDraft
            && oldMapId != newMapId)
        {
            await mapService.SoftDeleteMapAsync(oldMapId, userId, cancellationToken);
            return oldMapId;
        }

        return null;
    }

    /// <summary>
    /// Together with FullRangeTo, this spans the Unix epoch to 2100-01-01 UTC, so the read covers
    /// the whole log rather than a period.
    /// </summary>
    private static readonly DateTime FullRangeFrom = DateTime.UnixEpoch;
    private static readonly DateTime FullRangeTo = new(2100, 1, 1, 0, 0, 0, DateTimeKind.Utc);
}

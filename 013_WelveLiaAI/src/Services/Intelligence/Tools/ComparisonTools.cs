/*
 * Lets a chat agent build process comparisons inside one business process and answer questions
 * about them, through six agent-callable tools. Each tool takes string arguments from the model,
 * parses GUIDs and dates itself, and answers bad input or scope mismatches with a Russian-language
 * reply string. Every tool is scoped by the settable CurrentBusinessProcessId, which must be set
 * before the agent calls any tool; ownership checks compare it with stored comparison contexts or
 * snapshots. The expected order is: create a comparison, add log or BPMN snapshots to it, then
 * compare them or propose map updates using the IDs returned by earlier replies.
 */
using System.ComponentModel;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;
using WelveLia.AI.Models.Comparison;
using WelveLia.AI.Persistence;
using WelveLia.AI.Persistence.Entities;
using WelveLia.AI.Services.Comparison;

namespace WelveLia.AI.Services.Intelligence.Tools;

/// <summary>
/// Tools for the process-comparison agent: build snapshots, compare two of them, answer about the
/// result. Exposed as <see cref="AIFunction"/>s for the compare-agent.
/// </summary>
public sealed class ComparisonTools(
    AiDbContext dbContext,
    SnapshotBuilder snapshotBuilder,
    OcelWindowTraceReader windowTraceReader,
    CanonicalActivityResolver canonicalResolver,
    ComparisonDiffService diffService,
    ComparisonContextService comparisonContextService,
    BpmnSnapshotBuilder bpmnSnapshotBuilder,
    MapUpdateProposalService proposalService,
    ILogger<ComparisonTools> logger)
{
    /// <summary>
    /// One DbContext instance serves every tool, so ownership queries and snapshot inserts from a
    /// conversation all go through the same context.
    /// </summary>
    private readonly AiDbContext _dbContext = dbContext;
    private readonly SnapshotBuilder _snapshotBuilder = snapshotBuilder;
    private readonly OcelWindowTraceReader _windowTraceReader = windowTraceReader;
    private readonly CanonicalActivityResolver _canonicalResolver = canonicalResolver;
    private readonly ComparisonDiffService _diffService = diffService;
    private readonly ComparisonContextService _comparisonContextService = comparisonContextService;
    private readonly BpmnSnapshotBuilder _bpmnSnapshotBuilder = bpmnSnapshotBuilder;
    private readonly MapUpdateProposalService _proposalService = proposalService;
    private readonly ILogger<ComparisonTools> _logger = logger;

    /// <summary>The active business-process scope for all tools in this conversation.</summary>
    public Guid CurrentBusinessProcessId { get; set; }

    /// <summary>Returns the tools as <see cref="AITool"/> list for agent injection.</summary>
    public IEnumerable<AITool> AsAITools()
    {
        // Each function is created from a method group on this instance, so
        // CurrentBusinessProcessId is read when a tool runs, not when this list is built. The
        // Description attributes become the tool and argument descriptions the model sees, and
        // CancellationToken parameters are bound by the framework rather than supplied by the
        // model.
        yield return AIFunctionFactory.Create(CreateComparison);
        yield return AIFunctionFactory.Create(AddLogSnapshot);
        yield return AIFunctionFactory.Create(AddBpmnSnapshot);
        yield return AIFunctionFactory.Create(CompareSnapshots);
        yield return AIFunctionFactory.Create(ProposeMapUpdate);
        yield return AIFunctionFactory.Create(QueryComparison);
    }

    [Description("Creates a new process comparison context. Use when the user wants to compare process " +
        "behaviour across periods or runs. Returns the comparison ID.")]
    public async Task<string> CreateComparison(
        [Description("Human-readable title for the comparison")] string title)
    {
        // The new context is created under the current business process. Its ID goes into the
        // reply text because later tools get it back from the model only as a string.
        var comparisonContext = await _comparisonContextService.CreateAsync(CurrentBusinessProcessId, title, null, CancellationToken.None);
        return $"Сравнение '{title}' создано. ID: {comparisonContext.Id}";
    }

    [Description("Adds a process snapshot from an event-log time window to a comparison. The window covers " +
        "full days inclusive of both fromDate and toDate. Returns the snapshot ID.")]
    public async Task<string> AddLogSnapshot(
        [Description("Comparison context ID (GUID)")] string comparisonId,
        [Description("Snapshot label, e.g. 'До 1 мая'")] string label,
        [Description("Window start date, inclusive, ISO format YYYY-MM-DD")] string fromDate,
        [Description("Window end date, inclusive (full day), ISO format YYYY-MM-DD")] string toDate,
        CancellationToken cancellationToken = default)
    {
        // The unparsed input is echoed so the model can see which value it got wrong.
        if (!Guid.TryParse(comparisonId, out var comparisonGuid)) return "Невалидный ID сравнения: " + comparisonId;
        // The || short-circuits, so toDate is parsed only when fromDate succeeds; either failure
        // gives the same format message.
        if (!TryParseDate(fromDate, out DateTime from) || !TryParseDate(toDate, out DateTime toParsed))
            return "Невалидный формат даты. Ожидается YYYY-MM-DD.";

        // The comparison must both exist and belong to the current business process; otherwise no
        // snapshot is built.
        var ownsComparison = await _dbContext.ComparisonContexts.AnyAsync(
            comparison => comparison.Id == comparisonGuid && comparison.BusinessProcessId == CurrentBusinessProcessId,
            cancellationToken);
        if (!ownsComparison) return $"Сравнение {comparisonId} не найдено для бизнес-процесса {CurrentBusinessProcessId}.";

        // The window end covers the whole toDate day.
        DateTime to = toParsed.AddDays(1);
        // With TryParseDate, a date-only input becomes UTC midnight. For fromDate equal to toDate,
        // from is that midnight and to is the next midnight, a span of one full day.
        var windowResult = await _windowTraceReader.ReadWindowAsync(CurrentBusinessProcessId, from, to, CancellationToken.None);
        // An empty window returns early, so nothing is saved and nothing is attached to the
        // comparison.
        if (windowResult.Traces.Count == 0)
            return $"В окне {fromDate}..{toDate} не найдено событий для бизнес-процесса {CurrentBusinessProcessId}.";

        // The source kind "time-window" is not "bpmn-derived", so CompareSnapshots treats this
        // snapshot as a log. The truncation flag and window bounds are stored with it.
        var snapshot = _snapshotBuilder.BuildFromTraces(
            CurrentBusinessProcessId, label, "time-window", windowResult.Traces, windowResult.IsTruncated, from, to, null);
        // The snapshot is saved before names are resolved and before it is attached. If a later
        // step throws, the row stays saved without a comparison link.
        _dbContext.ProcessSnapshots.Add(snapshot);
        await _dbContext.SaveChangesAsync(CancellationToken.None);

        // Distinct activity names across all events of all traces. Example: traces [A,B,A] and
        // [A,C] give [A,B,C], so the reply reports 3 activities.
        var activityNames = windowResult.Traces.SelectMany(trace => trace.Events.Select(activityEvent => activityEvent.ActivityName)).Distinct().ToList();
        // The result is discarded, so only the side effects of the call matter here.
        _ = await _canonicalResolver.ResolveAsync(CurrentBusinessProcessId, activityNames, CancellationToken.None);

        await _comparisonContextService.AddSnapshotAsync(comparisonGuid, snapshot.Id, CancellationToken.None);

        _logger.LogInformation("AddLogSnapshot: снапшот {SnapshotId} '{Label}' добавлен в сравнение {ComparisonId}",
            snapshot.Id, label, comparisonGuid);
        // A truncated read still produces a saved snapshot; the reply only warns that it is
        // incomplete.
        string truncationNote = windowResult.IsTruncated ? " ВНИМАНИЕ: окно усечено по лимиту событий — снапшот неполон." : string.Empty;
        return $"Снапшот '{label}' создан ({windowResult.Traces.Count} кейсов, {activityNames.Count} активностей). " +
               $"ID: {snapshot.Id}{truncationNote}";
    }

    [Description("Adds a BPMN process map as a snapshot to a comparison. Resolves the map hierarchy as of the " +
        "given date (or latest published if omitted), flattens it to a process graph. Use to compare designed " +
        "maps against discovered logs (conformance) or against other map versions (design diff). Returns the snapshot ID.")]
    public async Task<string> AddBpmnSnapshot(
        [Description("Comparison context ID (GUID)")] string comparisonId,
        [Description("Snapshot label, e.g. 'Карта v2'")] string label,
        [Description("Process map ID (GUID)")] string mapId,
        [Description("As-of date YYYY-MM-DD; omit for latest published version")] string? asOfDate,
        CancellationToken cancellationToken = default)
    {
        if (!Guid.TryParse(comparisonId, out var comparisonGuid)) return "Невалидный ID сравнения: " + comparisonId;
        if (!Guid.TryParse(mapId, out var mapGuid)) return "Невалидный ID карты: " + mapId;

        DateTimeOffset? asOf = null;
        // A null or whitespace asOfDate leaves asOf null, and that null is passed on to the
        // builder.
        if (!string.IsNullOrWhiteSpace(asOfDate))
        {
            // AssumeUniversal reads an offset-less date as UTC midnight. Unlike AddLogSnapshot, no
            // day is added, because this is a single point in time rather than a window. Any
            // invariant-culture date form parses, not only YYYY-MM-DD.
            if (!DateTimeOffset.TryParse(asOfDate, System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AssumeUniversal, out var parsed))
                return "Невалидный формат даты. Ожидается YYYY-MM-DD.";
            asOf = parsed;
        }

        // Same ownership rule as AddLogSnapshot: the comparison must belong to the current
        // business process.
        var ownsComparison = await _dbContext.ComparisonContexts.AnyAsync(
            comparison => comparison.Id == comparisonGuid && comparison.BusinessProcessId == CurrentBusinessProcessId,
            cancellationToken);
        if (!ownsComparison) return $"Сравнение {comparisonId} не найдено для бизнес-процесса {CurrentBusinessProcessId}.";

        BpmnSnapshotResult result;
        // Only InvalidOperationException becomes a reply message; any other exception from the
        // builder propagates to the caller.
        try
        {
            result = await _bpmnSnapshotBuilder.BuildAsync(CurrentBusinessProcessId, label, mapGuid, asOf, CancellationToken.None);
        }
        catch (InvalidOperationException ex)
        {
            return "Не удалось построить BPMN-снапшот: " + ex.Message;
        }

        // The map snapshot is persisted before its activities are resolved and before it is linked
        // to the comparison, the same order as for log snapshots.
        _dbContext.ProcessSnapshots.Add(result.Snapshot);
        await _dbContext.SaveChangesAsync(CancellationToken.None);

        // Each key/value pair of ActivityPaths becomes a tuple. The count of these pairs is the
        // activity count shown in the reply.
        var activities = result.ActivityPaths.Select(pair => (pair.Key, pair.Value)).ToList();
        _ = await _canonicalResolver.ResolveBpmnActivitiesAsync(CurrentBusinessProcessId, activities, CancellationToken.None);

        await _comparisonContextService.AddSnapshotAsync(comparisonGuid, result.Snapshot.Id, CancellationToken.None);

        _logger.LogInformation("AddBpmnSnapshot: снапшот {SnapshotId} '{Label}' (карта {MapId}) добавлен в сравнение {ComparisonId}",
            result.Snapshot.Id, label, mapGuid, comparisonGuid);
        // Here the truncation flag comes from the built snapshot itself, not from a window read.
        string truncationNote = result.Snapshot.IsTruncated ? " ВНИМАНИЕ: иерархия неполна (лимит размера либо ошибки резолва) — снапшот неполон." : string.Empty;
        return $"BPMN-снапшот '{label}' создан ({activities.Count} активностей). " +
               $"ID: {result.Snapshot.Id}{truncationNote}";
    }

    [Description("Compares two snapshots within a comparison. For a log vs log pair returns process drift " +
        "(with frequency shifts); for a BPMN-map vs log pair returns conformance (structural — what reality " +
        "adds/misses vs the designed map).")]
    public async Task<string> CompareSnapshots(
        [Description("Comparison context ID (GUID)")] string comparisonId,
        [Description("Baseline snapshot ID (GUID) — the 'before' state")] string baselineSnapshotId,
        [Description("Candidate snapshot ID (GUID) — the 'after' state")] string candidateSnapshotId,
        CancellationToken cancellationToken = default)
    {
        // All three IDs must parse; any failure gives the same generic message.
        if (!Guid.TryParse(comparisonId, out var parsedComparisonGuid)
            || !Guid.TryParse(baselineSnapshotId, out var baselineGuid)
            || !Guid.TryParse(candidateSnapshotId, out var candidateGuid))
            return "Невалидный GUID.";

        // Membership is checked against the comparison's snapshot list. Business-process scoping
        // is enforced below, on the snapshots themselves.
        var snapshotIds = await _comparisonContextService.GetSnapshotIdsAsync(parsedComparisonGuid, cancellationToken);
        if (!snapshotIds.Contains(baselineGuid)) return $"Снапшот {baselineSnapshotId} не входит в сравнение {comparisonId}.";
        if (!snapshotIds.Contains(candidateGuid)) return $"Снапшот {candidateSnapshotId} не входит в сравнение {comparisonId}.";

        // Both snapshots are loaded in one query. If the baseline and candidate IDs are equal, one
        // row comes back and both lookups find it.
        var snapshots = await _dbContext.ProcessSnapshots
            .Where(snapshot => (snapshot.Id == baselineGuid || snapshot.Id == candidateGuid) && snapshot.BusinessProcessId == CurrentBusinessProcessId)
            .ToListAsync(cancellationToken);
        var baseline = snapshots.FirstOrDefault(snapshot => snapshot.Id == baselineGuid);
        var candidate = snapshots.FirstOrDefault(snapshot => snapshot.Id == candidateGuid);
        if (baseline is null || candidate is null) return "Снапшоты не принадлежат активному бизнес-процессу.";

        var diff = await _diffService.ComputeAsync(baselineGuid, candidateGuid, CancellationToken.None);

        // Only SourceKind "bpmn-derived" marks a map snapshot; any other value, including
        // "time-window", counts as a log.
        bool baselineIsBpmn = string.Equals(baseline.SourceKind, "bpmn-derived", StringComparison.Ordinal);
        bool candidateIsBpmn = string.Equals(candidate.SourceKind, "bpmn-derived", StringComparison.Ordinal);
        bool anyBpmn = baselineIsBpmn || candidateIsBpmn;

        // Two map snapshots give a design diff, exactly one gives conformance, and none gives
        // drift.
        string label = baselineIsBpmn && candidateIsBpmn ? "Сравнение карт (design diff):" : baselineIsBpmn || candidateIsBpmn ? "Конформанс (реальность vs карта):" : "Сравнение процессов (drift):";

        var sb = new System.Text.StringBuilder();
        sb.AppendLine(label);
        sb.AppendLine(diff.AddedActivities.Count > 0
            ? $"Появились активности ({diff.AddedActivities.Count}): {string.Join(", ", diff.AddedActivities)}"
            : "Новых активностей нет.");
        sb.AppendLine(diff.RemovedActivities.Count > 0
            ? $"Исчезли активности ({diff.RemovedActivities.Count}): {string.Join(", ", diff.RemovedActivities)}"
            : "Исчезнувших активностей нет.");
        // Frequency shifts are printed only when neither side is map-derived. With any BPMN side
        // they are left out even if the diff contains them.
        if (!anyBpmn && diff.FrequencyShifts.Count > 0)
        {
            sb.AppendLine($"Сдвиги частот активностей ({diff.FrequencyShifts.Count}):");
            foreach (var shift in diff.FrequencyShifts)
                sb.AppendLine($"  - {shift.CanonicalName}: {shift.BaselineFrequency} → {shift.CandidateFrequency}");
        }
        // Edge counts are printed even when zero, followed by one line per added and per removed
        // edge.
        sb.AppendLine($"Переходы: +{diff.AddedEdges.Count} новых, -{diff.RemovedEdges.Count} исчезнувших.");
        foreach (var edge in diff.AddedEdges) sb.AppendLine($"  + {edge.SourceCanonical} → {edge.TargetCanonical}");
        foreach (var edge in diff.RemovedEdges) sb.AppendLine($"  - {edge.SourceCanonical} → {edge.TargetCanonical}");
        // Edge frequency shifts follow the same rule as activity shifts: log-vs-log only.
        if (!anyBpmn && diff.EdgeShifts.Count > 0)
        {
            sb.AppendLine($"Сдвиги частот переходов ({diff.EdgeShifts.Count}):");
            foreach (var arc in diff.EdgeShifts)
                sb.AppendLine($"  - {arc.Edge.SourceCanonical} → {arc.Edge.TargetCanonical}: {arc.BaselineFrequency} → {arc.CandidateFrequency}");
        }

        // COMPARISON HTML comment first, then the human summary.
        string comparisonKind = baselineIsBpmn && candidateIsBpmn ? "design-diff" : baselineIsBpmn || candidateIsBpmn ? "conformance" : "drift";
        // The log field carries the comparison ID and dfg carries a caption built from both
        // snapshot labels; kind mirrors the human label.
        var commentPayload = new
        {
            log = comparisonId,
            baseline = baselineSnapshotId,
            candidate = candidateSnapshotId,
            dfg = "Сравнение: " + baseline.Label + " → " + candidate.Label,
            kind = comparisonKind
        };
        string comparisonComment = "<!--COMPARISON:" + System.Text.Json.JsonSerializer.Serialize(commentPayload) + "-->";
        // The marker comes first, followed by a newline and then the human summary.
        return comparisonComment + "\n" + sb.ToString();
    }

    [Description("Lists snapshots currently in a comparison context.")]
    public async Task<string> QueryComparison(
        [Description("Comparison context ID (GUID)")] string comparisonId,
        CancellationToken cancellationToken = default)
    {
        if (!Guid.TryParse(comparisonId, out var comparisonGuid)) return "Невалидный ID сравнения: " + comparisonId;
        var ownsComparison = await _dbContext.ComparisonContexts.AnyAsync(
            comparison => comparison.Id == comparisonGuid && comparison.BusinessProcessId == CurrentBusinessProcessId,
            cancellationToken);
        // The reply names both the comparison and the business process that was searched.
        if (!ownsComparison) return $"Сравнение {comparisonId} не найдено для бизнес-процесса {CurrentBusinessProcessId}.";

        var snapshotIds = await _comparisonContextService.GetSnapshotIdsAsync(comparisonGuid, cancellationToken);
        // An empty comparison returns a hint naming the tool that adds snapshots.
        if (snapshotIds.Count == 0) return "В сравнении пока нет снапшотов. Добавьте их через AddLogSnapshot.";

        // Contains on the ID collection filters to the comparison's members. Snapshots from other
        // business processes are dropped, so the printed count can be lower than the number of
        // linked IDs.
        var snapshots = await _dbContext.ProcessSnapshots
            .Where(snapshot => snapshotIds.Contains(snapshot.Id) && snapshot.BusinessProcessId == CurrentBusinessProcessId)
            .ToListAsync(cancellationToken);
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"Снапшоты в сравнении ({snapshots.Count}):");
        // Each line shows label, source kind and ID, so the model can choose baseline and
        // candidate for CompareSnapshots.
        foreach (var snapshot in snapshots) sb.AppendLine($"  - '{snapshot.Label}' [{snapshot.SourceKind}] ID: {snapshot.Id}");
        return sb.ToString();
    }

    [Description("Generates an advisory map-update proposal: compares a BPMN-map snapshot against a log " +
        "snapshot and proposes concrete edits (add/remove activities and transitions) anchored to real " +
        "map nodes. Advisory only — does not modify the map.")]
    public async Task<string> ProposeMapUpdate(
        [Description("Comparison context ID (GUID)")] string comparisonId,
        [Description("BPMN-map snapshot ID (GUID)")] string mapSnapshotId,
        [Description("Log snapshot ID (GUID) — observed reality")] string logSnapshotId,
        CancellationToken cancellationToken = default)
    {
        if (!Guid.TryParse(comparisonId, out var parsedComparisonGuid)
            || !Guid.TryParse(mapSnapshotId, out var mapGuid)
            || !Guid.TryParse(logSnapshotId, out var logGuid))
            return "Невалидный GUID.";

        // Both snapshots must be linked to the comparison. Their roles are not checked here; the
        // map/log order is passed on as given.
        var snapshotIds = await _comparisonContextService.GetSnapshotIdsAsync(parsedComparisonGuid, cancellationToken);
        if (!snapshotIds.Contains(mapGuid) || !snapshotIds.Contains(logGuid))
            return "Снапшоты должны входить в сравнение " + comparisonId + ".";
        // The count must be exactly 2. If mapSnapshotId equals logSnapshotId, the query matches
        // one row and the call is rejected.
        int ownedCount = await _dbContext.ProcessSnapshots.CountAsync(
            snapshot => (snapshot.Id == mapGuid || snapshot.Id == logGuid) && snapshot.BusinessProcessId == CurrentBusinessProcessId,
            cancellationToken);
        if (ownedCount != 2) return "Снапшоты не принадлежат активному бизнес-процессу.";

        MapUpdateProposal proposal;
        try
        {
            // The map snapshot ID goes first and the log snapshot ID second; an
            // InvalidOperationException from the service becomes the reply.
            proposal = await _proposalService.BuildAsync(mapGuid, logGuid, CancellationToken.None);
        }
        catch (InvalidOperationException ex)
        {
            return "Не удалось построить предложение: " + ex.Message;
        }

        // No edits means no report, only a confirmation message.
        if (proposal.Edits.Count == 0)
            return "Карта соответствует реальности — правок не предложено.";

        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"Предложение правки карты ({proposal.Edits.Count} правок):");
        // LINQ GroupBy keeps the order in which each Kind first appears, and each group header
        // shows its edit count.
        foreach (var group in proposal.Edits.GroupBy(edit => edit.Kind))
        {
            sb.AppendLine($"{group.Key} ({group.Count()}):");
            foreach (var edit in group)
            {
                // Anchored edits show the target map and the joined node IDs; an edit with no
                // anchor nodes gets a fixed note and omits the map ID.
                string anchor = edit.AnchorNodes.Count == 0
                    ? "не заякорено"
                    : $"карта {edit.TargetMapId}, узлы: {string.Join(", ", edit.AnchorNodes.Select(node => node.NodeId))}";
                // A related canonical name, when present, is joined to the edit's own name with ↔.
                string related = edit.RelatedCanonicalName is null ? string.Empty : " ↔ " + edit.RelatedCanonicalName;
                sb.AppendLine($"  - {edit.CanonicalName}{related} [{anchor}] — {edit.Rationale}");
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// AssumeUniversal with AdjustToUniversal returns a UTC DateTime: input without an offset is
    /// taken as UTC, and input with an offset is converted to UTC. Any invariant-culture date form
    /// is accepted, not only YYYY-MM-DD.
    /// </summary>
    private static bool TryParseDate(string value, out DateTime result) =>
        DateTime.TryParse(value, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal,
            out result);
}

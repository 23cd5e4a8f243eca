/*
 * Builds a graph of who performed a business process's steps from OCEL events, either per person
 * or grouped by position or department. Events are read for the process and tied to a case through
 * the scope's materialized case object type. They are then filtered by the query's time window,
 * activities and case, and their raw resources are mapped to confirmed employee keys by the
 * identity service. The resulting performer steps feed role attribution and PeopleGraphBuilder. At
 * People level, nodes are enriched with display names, a primary role and a bot flag; at the other
 * levels, steps are re-keyed to role buckets before the graph is built.
 */
using System.Text.RegularExpressions;
using WelveLia.AI.Services.BusinessProcesses;
using WelveLia.AI.Services.Graph;
using WelveLia.AI.Services.Identity;
using WelveLia.Application.Identity;
using WelveLia.Mining.Algorithms;
using WelveLia.Mining.Models;

namespace WelveLia.AI.Services.People;

/// <summary>Строит социальную сеть исполнителей по событиям выполнения процесса (OCEL-слой).</summary>
public sealed class SocialNetworkService(
    IOcelEventStore ocelStore,
    IProcessScopeResolver scopeResolver,
    IRoleAttributionService roleAttributionService,
    IOrgDirectory orgDirectory,
    IEmployeeIdentityService identityService,
    SocialNetworkOptions options) : ISocialNetworkService
{
    private readonly IOcelEventStore _ocelStore = ocelStore;
    private readonly IProcessScopeResolver _scopeResolver = scopeResolver;
    private readonly IRoleAttributionService _roleAttributionService = roleAttributionService;
    private readonly IOrgDirectory _orgDirectory = orgDirectory;
    private readonly IEmployeeIdentityService _identityService = identityService;
    private readonly SocialNetworkOptions _options = options;

    /// <summary>Ключ корзины, в которую сливается активность с неопределённой ролью на агрегированных уровнях.</summary>
    public const string UnknownRoleBucketKey = "\u200Bроль не определена";

    /// <summary>
    /// Events with no non-empty value under this metadata key never become steps and are not sent
    /// to the identity lookup.
    /// </summary>
    private const string ResourceMetadataKey = "resource";

    /// <inheritdoc />
    public async Task<PeopleGraphResult> BuildPeopleGraphAsync(Guid businessProcessId, PeopleGraphQuery query, CancellationToken cancellationToken)
    {
        // The scope supplies the object type that marks an event's case; without it no event can
        // be linked to a case.
        ProcessScope scope = await _scopeResolver.ResolveAsync(businessProcessId, cancellationToken).ConfigureAwait(false);
        (IReadOnlyList<PerformerStep> performerSteps, bool truncated) = await BuildPerformerStepsAsync(businessProcessId, query, scope, cancellationToken).ConfigureAwait(false);

        // Counted over all steps in the window before the IncludeUnresolved filter, by distinct
        // raw key; for example, unresolved steps by "u1", "u1" and "u2" give 2.
        int unresolvedPerformerCount = performerSteps
            .Where(step => !step.IsResolved)
            .Select(step => step.PerformerKey)
            .ToHashSet(StringComparer.Ordinal)
            .Count;

        // When unresolved steps are excluded here, they reach neither role attribution nor the
        // graph, so they also drop out of the unattributed share.
        IReadOnlyList<PerformerStep> graphSteps = query.IncludeUnresolved
            ? performerSteps
            : performerSteps.Where(step => step.IsResolved).ToList();

        IReadOnlyList<RoleAttribution> attributions = await _roleAttributionService.ResolveAsync(graphSteps, cancellationToken).ConfigureAwait(false);
        // The share is taken over attributions for graphSteps only, so it depends on whether
        // unresolved steps were kept.
        double unattributedRoleShare = ComputeUnattributedRoleShare(attributions);

        if (query.Level == GraphAggregationLevel.People)
        {
            PeopleGraph graph = PeopleGraphBuilder.Build(graphSteps, _options.ToGraphOptions(query.Metrics));
            // A node counts as resolved only if its key came from at least one resolved step; this
            // decides whether it gets a name and a role.
            HashSet<string> resolvedKeys = graphSteps.Where(step => step.IsResolved).Select(step => step.PerformerKey).ToHashSet(StringComparer.Ordinal);
            EnrichmentMap enrichment = await BuildEnrichmentAsync(graphSteps, attributions, cancellationToken).ConfigureAwait(false);

            // Display names and roles are only attached here, after the graph is built, so they do
            // not affect edges or violations.
            return BuildPeopleLevelResult(graph, enrichment, resolvedKeys, query, unresolvedPerformerCount, unattributedRoleShare, truncated);
        }

        // For position and department levels, each (employee, activity) pair is mapped to a bucket
        // and the steps are re-keyed to it, so graph nodes and edges connect buckets instead of
        // people.
        Dictionary<(string EmployeeRowId, string Activity), string> roleBucketByPair = BuildRoleBucketLookup(attributions, query.Level);
        IReadOnlyList<PerformerStep> roleSteps = ReKeyStepsToRoleBucket(graphSteps, roleBucketByPair);
        PeopleGraph roleGraph = PeopleGraphBuilder.Build(roleSteps, _options.ToGraphOptions(query.Metrics));
        BucketEnrichment bucketEnrichment = BuildBucketEnrichment(attributions, query.Level);

        return BuildAggregatedResult(roleGraph, bucketEnrichment, query, unresolvedPerformerCount, unattributedRoleShare, truncated);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<string>> GetPerformerActivitiesAsync(Guid businessProcessId, string performerKey, DateTime from, DateTime to, CancellationToken cancellationToken)
    {
        // An empty or null key returns an empty list without reading any events.
        if (string.IsNullOrEmpty(performerKey))
            return [];

        ProcessScope scope = await _scopeResolver.ResolveAsync(businessProcessId, cancellationToken).ConfigureAwait(false);
        // A fresh query for the from/to window reuses the same event filtering and identity
        // resolution as the graph; the truncation flag is discarded.
        PeopleGraphQuery performerQuery = new(from, to, null, GraphAggregationLevel.People, [], true, false, null, null);

        (IReadOnlyList<PerformerStep> steps, _) = await BuildPerformerStepsAsync(businessProcessId, performerQuery, scope, cancellationToken).ConfigureAwait(false);

        // Matching is ordinal on PerformerKey, which is the confirmed employee key for resolved
        // steps and the raw resource otherwise; activities are returned once each, in first-seen
        // order.
        return [.. steps
            .Where(step => string.Equals(step.PerformerKey, performerKey, StringComparison.Ordinal))
            .Select(step => step.Activity)
            .Distinct(StringComparer.Ordinal)];
    }

    /// <summary>Читает события и формирует шаги исполнителей с учётом всех фильтров запроса.</summary>
    private async Task<(IReadOnlyList<PerformerStep> Steps, bool Truncated)> BuildPerformerStepsAsync(Guid businessProcessId, PeopleGraphQuery query, ProcessScope scope, CancellationToken cancellationToken)
    {
        // At most ReadLimit events are requested, optionally narrowed to the query's source
        // systems.
        IReadOnlyList<WelveLia.AI.Models.Ocel.OcelEvent> events = await _ocelStore.GetAllEventsAsync(businessProcessId, _options.ReadLimit, query.SourceSystems, cancellationToken).ConfigureAwait(false);
        if (events.Count == 0)
            return ([], false);

        // Reaching the limit exactly also sets the flag, even if no further events exist.
        bool truncated = events.Count >= _options.ReadLimit;

        List<Guid> eventIds = events.Select(ocelEvent => ocelEvent.EventId).ToList();
        IReadOnlyList<WelveLia.AI.Models.Ocel.OcelEventObject> eventObjects = await _ocelStore
            .GetEventObjectsByEventIdsAsync(businessProcessId, eventIds, cancellationToken)
            .ConfigureAwait(false);

        // Each event gets one case id: among its linked objects of the case type, the ordinally
        // smallest id wins, so an event linked to "C2" and "C10" gets "C10" because '1' sorts
        // before '2'.
        Dictionary<Guid, string> caseIdByEvent = [];
        foreach (WelveLia.AI.Models.Ocel.OcelEventObject eventObject in eventObjects)
        {
            if (!string.Equals(eventObject.ObjectType, scope.MaterializedCaseObjectType, StringComparison.Ordinal))
                continue;

            if (!caseIdByEvent.TryGetValue(eventObject.EventId, out string? existing) || string.CompareOrdinal(eventObject.ObjectId, existing) < 0)
                caseIdByEvent[eventObject.EventId] = eventObject.ObjectId;
        }

        // The identity map is built from every read event, before the time, activity and case
        // filters are applied.
        IReadOnlyDictionary<string, string> confirmedResourceMap = await BuildConfirmedResourceMapAsync(events, cancellationToken).ConfigureAwait(false);

        // A null or empty activity list means no activity filter.
        HashSet<string>? activityFilter = query.Activities is { Count: > 0 }
            ? query.Activities.ToHashSet(StringComparer.Ordinal)
            : null;

        List<PerformerStep> steps = new(events.Count);
        foreach (WelveLia.AI.Models.Ocel.OcelEvent ocelEvent in events)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // The window is half-open: an event exactly at From is kept, one exactly at To is
            // dropped.
            if (ocelEvent.Timestamp < query.From || ocelEvent.Timestamp >= query.To)
                continue;

            if (activityFilter is not null && !activityFilter.Contains(ocelEvent.Activity))
                continue;

            // Events without a case object of the scope's type are skipped.
            if (!caseIdByEvent.TryGetValue(ocelEvent.EventId, out string? caseId))
                continue;

            // A null or empty CaseId means all cases are kept.
            if (query.CaseId is { Length: > 0 } && !string.Equals(caseId, query.CaseId, StringComparison.Ordinal))
                continue;

            if (!ocelEvent.Metadata.TryGetValue(ResourceMetadataKey, out string? rawResource) || string.IsNullOrEmpty(rawResource))
                continue;

            bool isResolved = confirmedResourceMap.TryGetValue(rawResource, out string? resolvedKey);
            // Resolved steps carry the confirmed employee key, and unresolved steps keep the raw
            // resource string, so both kinds can share one graph.
            steps.Add(new PerformerStep(caseId, ocelEvent.Timestamp, ocelEvent.Activity, isResolved && resolvedKey is not null ? resolvedKey : rawResource, isResolved, ocelEvent.SourceSystem));
        }

        return (steps, truncated);
    }

    /// <summary>Сопоставляет исходные ресурсы событий с подтверждёнными сервисом идентичности строками сотрудников.</summary>
    private async Task<IReadOnlyDictionary<string, string>> BuildConfirmedResourceMapAsync(IReadOnlyList<WelveLia.AI.Models.Ocel.OcelEvent> events, CancellationToken cancellationToken)
    {
        // Distinct non-empty raw resources, compared ordinally; if there are none, the identity
        // service is not called.
        List<string> rawResources = events
            .Select(ocelEvent => ocelEvent.Metadata.TryGetValue(ResourceMetadataKey, out string? value) ? value : null)
            .Where(value => !string.IsNullOrEmpty(value))
            .Select(value => value!)
            .Distinct(StringComparer.Ordinal)
            .ToList();

        if (rawResources.Count == 0)
            return new Dictionary<string, string>(StringComparer.Ordinal);

        // All non-blank source systems of the read events go to the identity service together with
        // the resources.
        List<string> sources = events
            .Select(ocelEvent => ocelEvent.SourceSystem)
            .Where(source => !string.IsNullOrWhiteSpace(source))
            .Distinct(StringComparer.Ordinal)
            .ToList();

        return await _identityService.GetConfirmedEmployeeRowIdsAsync(sources, rawResources, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Fraction of attributions whose method is Ambiguous; for example, 1 of 4 gives 0.25, and an
    /// empty list gives 0 instead of dividing by zero.
    /// </summary>
    private static double ComputeUnattributedRoleShare(IReadOnlyList<RoleAttribution> attributions)
    {
        if (attributions.Count == 0)
            return 0.0;

        int unattributed = attributions.Count(attribution => attribution.Method == RoleMethod.Ambiguous);

        return unattributed / (double)attributions.Count;
    }

    private async Task<EnrichmentMap> BuildEnrichmentAsync(IReadOnlyList<PerformerStep> steps, IReadOnlyList<RoleAttribution> attributions, CancellationToken cancellationToken)
    {
        List<string> resolvedKeys = steps
            .Where(step => step.IsResolved && !string.IsNullOrEmpty(step.PerformerKey))
            .Select(step => step.PerformerKey)
            .Distinct(StringComparer.Ordinal)
            .ToList();

        // Display names are fetched in one batch and only for resolved keys; with none, no
        // directory call is made.
        IReadOnlyDictionary<string, string> displayNames = resolvedKeys.Count > 0
            ? await _orgDirectory.GetDisplayNamesBatchAsync(resolvedKeys, cancellationToken).ConfigureAwait(false)
            : new Dictionary<string, string>();

        // Counts attributions per position for each employee, compared ordinally.
        Dictionary<string, Dictionary<string, int>> employeePositionEvents = new(StringComparer.Ordinal);
        HashSet<string> roleLessOrAmbiguous = new(StringComparer.Ordinal);

        foreach (RoleAttribution attribution in attributions)
        {
            // An ambiguous attribution, or one with no position, marks the employee as
            // role-ambiguous but adds no position count.
            if (attribution.Method == RoleMethod.Ambiguous || attribution.Position is null)
            {
                roleLessOrAmbiguous.Add(attribution.EmployeeRowId);
                continue;
            }

            if (!employeePositionEvents.TryGetValue(attribution.EmployeeRowId, out Dictionary<string, int>? positionCounts))
            {
                positionCounts = new Dictionary<string, int>(StringComparer.Ordinal);
                employeePositionEvents[attribution.EmployeeRowId] = positionCounts;
            }

            // Each attribution adds one to its position's count for that employee.
            positionCounts[attribution.Position] = positionCounts.GetValueOrDefault(attribution.Position) + 1;
        }

        Dictionary<string, RoleSummary> roleByEmployee = new(StringComparer.Ordinal);
        foreach ((string employeeRowId, Dictionary<string, int> positionCounts) in employeePositionEvents)
        {
            // Positions are ranked by count descending, with ties broken by ordinal name; for
            // example, {Clerk:3, Analyst:3, Lead:1} gives primary Analyst and 2 other roles.
            List<KeyValuePair<string, int>> ranked = [.. positionCounts.OrderByDescending(pair => pair.Value).ThenBy(pair => pair.Key, StringComparer.Ordinal)];
            string primaryPosition = ranked[0].Key;
            // The department is the first non-null one, in attribution order, among this
            // employee's attributions for the primary position; it may stay null.
            string? primaryDepartment = attributions
                .Where(attribution => attribution.EmployeeRowId == employeeRowId && attribution.Position == primaryPosition)
                .Select(attribution => attribution.Department)
                .FirstOrDefault(department => department is not null);

            // An employee with a primary role can still be flagged ambiguous if any of their
            // attributions lacked a role.
            roleByEmployee[employeeRowId] = new RoleSummary(primaryPosition, primaryDepartment, ranked.Count - 1, roleLessOrAmbiguous.Contains(employeeRowId));
        }

        // участник без установленной роли — ambiguous, департамент не заполняем
        foreach (string employeeRowId in roleLessOrAmbiguous)
            if (!roleByEmployee.ContainsKey(employeeRowId))
                roleByEmployee[employeeRowId] = new RoleSummary(null, null, 0, true);

        // Employees absent from both maps get no role summary, and their nodes show no role.
        return new EnrichmentMap(displayNames, roleByEmployee);
    }

    private PeopleGraphResult BuildPeopleLevelResult(PeopleGraph graph, EnrichmentMap enrichment, IReadOnlySet<string> resolvedKeys, PeopleGraphQuery query, int unresolvedPerformerCount, double unattributedRoleShare, bool truncated)
    {
        List<EnrichedNode> nodes = graph.Nodes
            .Select(node => BuildEnrichedNode(node, resolvedKeys.Contains(node.PerformerKey), enrichment, query))
            .ToList();

        // Edges and SoD violations are passed through from the builder unchanged.
        return new PeopleGraphResult(nodes, graph.HandoverEdges, graph.CollaborationEdges, graph.SodViolations, unresolvedPerformerCount, unattributedRoleShare, truncated);
    }

    private EnrichedNode BuildEnrichedNode(PeopleNode node, bool isResolved, EnrichmentMap enrichment, PeopleGraphQuery query)
    {
        // Unresolved nodes never look up a role summary, even if a key happens to match.
        RoleSummary? roleSummary = isResolved && enrichment.RoleByEmployee.TryGetValue(node.PerformerKey, out RoleSummary? summary) ? summary : null;
        // With Anonymize set, no name is returned, and bot detection then tests only the key.
        string? displayName = isResolved && !query.Anonymize && enrichment.DisplayNames.TryGetValue(node.PerformerKey, out string? name) ? name : null;

        // The primary role fills both the role field and the label field, and department and role
        // stay null for unresolved nodes.
        return new EnrichedNode(
            node.PerformerKey,
            displayName,
            isResolved ? roleSummary?.PrimaryRole : null,
            isResolved ? roleSummary?.PrimaryDepartment : null,
            isResolved,
            IsBot(node.PerformerKey, displayName),
            node.EventCount,
            node.CaseCount,
            isResolved ? roleSummary?.PrimaryRole : null,
            roleSummary?.OtherRolesCount ?? 0,
            roleSummary?.RoleAmbiguous ?? false);
    }

    private PeopleGraphResult BuildAggregatedResult(PeopleGraph roleGraph, BucketEnrichment bucketEnrichment, PeopleGraphQuery query, int unresolvedPerformerCount, double unattributedRoleShare, bool truncated)
    {
        List<EnrichedNode> nodes = roleGraph.Nodes
            .Select(node => BuildBucketNode(node, bucketEnrichment, query.Level))
            .ToList();

        // Aggregated nodes reuse the same result shape; counts and the share still refer to the
        // underlying performer steps.
        return new PeopleGraphResult(nodes, roleGraph.HandoverEdges, roleGraph.CollaborationEdges, roleGraph.SodViolations, unresolvedPerformerCount, unattributedRoleShare, truncated);
    }

    private static Dictionary<(string EmployeeRowId, string Activity), string> BuildRoleBucketLookup(IReadOnlyList<RoleAttribution> attributions, GraphAggregationLevel level)
    {
        Dictionary<(string EmployeeRowId, string Activity), string> roleBucketByPair = [];

        foreach (RoleAttribution attribution in attributions)
        {
            string? bucket = level == GraphAggregationLevel.Position ? attribution.Position : attribution.Department;
            // A later attribution for the same (employee, activity) pair overwrites an earlier
            // one; ambiguous ones and those with an empty bucket go to the unknown bucket.
            roleBucketByPair[(attribution.EmployeeRowId, attribution.Activity)] = attribution.Method == RoleMethod.Ambiguous || string.IsNullOrEmpty(bucket)
                ? UnknownRoleBucketKey
                : bucket;
        }

        return roleBucketByPair;
    }

    private static IReadOnlyList<PerformerStep> ReKeyStepsToRoleBucket(IReadOnlyList<PerformerStep> steps, IReadOnlyDictionary<(string EmployeeRowId, string Activity), string> roleByPair)
    {
        List<PerformerStep> rekeyed = new(steps.Count);
        foreach (PerformerStep step in steps)
        {
            // Unresolved steps, and pairs with no attribution, fall into the unknown bucket; only
            // that bucket is marked unresolved, so real buckets count as resolved nodes.
            string key = step.IsResolved && roleByPair.TryGetValue((step.PerformerKey, step.Activity), out string? bucket)
                ? bucket
                : UnknownRoleBucketKey;
            rekeyed.Add(step with { PerformerKey = key, IsResolved = key != UnknownRoleBucketKey });
        }

        return rekeyed;
    }

    private static EnrichedNode BuildBucketNode(PeopleNode node, BucketEnrichment bucketEnrichment, GraphAggregationLevel level)
    {
        bool isAmbiguousBucket = node.PerformerKey == UnknownRoleBucketKey;
        // At Position level the node key is the position, and at Department level it is the
        // department; the unknown bucket gets neither.
        string? position = level == GraphAggregationLevel.Position && !isAmbiguousBucket ? node.PerformerKey : null;
        // At Position level the department is filled only when the position maps to a single
        // department, and otherwise stays null.
        string? department = level == GraphAggregationLevel.Department && !isAmbiguousBucket
            ? node.PerformerKey
            : position is not null
                ? bucketEnrichment.DepartmentByPosition.GetValueOrDefault(position)
                : null;

        // Bucket nodes never get a display name or a bot flag, and their label is the position,
        // otherwise the department.
        return new EnrichedNode(node.PerformerKey, null, position, department, !isAmbiguousBucket, false, node.EventCount, node.CaseCount, position ?? department, 0, isAmbiguousBucket);
    }

    private static BucketEnrichment BuildBucketEnrichment(IReadOnlyList<RoleAttribution> attributions, GraphAggregationLevel level)
    {
        // Only Position level needs a department per bucket; other levels get an empty lookup.
        if (level != GraphAggregationLevel.Position)
            return new BucketEnrichment(new Dictionary<string, string?>(StringComparer.Ordinal));

        Dictionary<string, HashSet<string>> departmentsByPosition = new(StringComparer.Ordinal);
        foreach (RoleAttribution attribution in attributions)
        {
            // Ambiguous attributions and those without a position do not contribute departments.
            if (attribution.Method == RoleMethod.Ambiguous || string.IsNullOrEmpty(attribution.Position))
                continue;

            if (!departmentsByPosition.TryGetValue(attribution.Position, out HashSet<string>? departments))
            {
                departments = new HashSet<string>(StringComparer.Ordinal);
                departmentsByPosition[attribution.Position] = departments;
            }

            departments.Add(attribution.Department);
        }

        Dictionary<string, string?> departmentByPosition = new(StringComparer.Ordinal);
        foreach ((string position, HashSet<string> departments) in departmentsByPosition)
            departmentByPosition[position] = departments.Count == 1 ? departments.First() : null;

        return new BucketEnrichment(departmentByPosition);
    }

    /// <summary>Сводка функциональной роли участника: выбирается позиция, по которой он исполнил наибольшее число событий.</summary>
    /// <param name="PrimaryRole">Основная роль; <see langword="null"/>, если роль участника не установлена.</param>
    /// <param name="PrimaryDepartment">Департамент основной роли; <see langword="null"/> при отсутствии роли.</param>
    /// <param name="OtherRolesCount">Число других позиций участника (не основной).</param>
    /// <param name="RoleAmbiguous">Есть события без роли или с неоднозначным маппингом; на кластерных уровнях они попадают в корзину <see cref="UnknownRoleBucketKey"/>.</param>
    private sealed record RoleSummary(string? PrimaryRole, string? PrimaryDepartment, int OtherRolesCount, bool RoleAmbiguous);

    /// <summary>
    /// Holds display names by performer key and role summaries by employee row id; used only for
    /// People-level nodes.
    /// </summary>
    private sealed class EnrichmentMap(IReadOnlyDictionary<string, string> displayNames, IReadOnlyDictionary<string, RoleSummary> roleByEmployee)
    {
        public IReadOnlyDictionary<string, string> DisplayNames { get; } = displayNames;

        public IReadOnlyDictionary<string, RoleSummary> RoleByEmployee { get; } = roleByEmployee;
    }

    /// <summary>
    /// Maps each position to its single department, or null when departments differ; used only at
    /// Position level.
    /// </summary>
    private sealed class BucketEnrichment(IReadOnlyDictionary<string, string?> departmentByPosition)
    {
        public IReadOnlyDictionary<string, string?> DepartmentByPosition { get; } = departmentByPosition;
    }

    /// <summary>
    /// A node is a bot when the configured regex matches its key or, if shown, its display name;
    /// with no regex configured, nothing is a bot.
    /// </summary>
    private bool IsBot(string performerKey, string? displayName)
    {
        Regex? botRegex = _options.BotRegex;
        return botRegex is not null
               && (botRegex.IsMatch(performerKey) || displayName is not null && botRegex.IsMatch(displayName));
    }
}

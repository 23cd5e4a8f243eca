/*
 * Builds a preview of value assignments on one process job data table and returns the
 * per-assignment results. PreviewAsync loads the table, gets validated and field-matched
 * assignments from CreateAssignments, and enriches their values through the dependency enrichment
 * service. It then works out each result: System tables use the base table value, other tables
 * copy the matching row, set the evaluated value and merge it. A single
 * TableManagementExecutionContext is shared across the loop; it collects validity, evaluated
 * fields, preview columns (status, start, end) and results. After the loop, a second pass on
 * Actions and PmActivities base tables re-evaluates those columns from a row holding every
 * collected value. Last, the preview columns are enriched into one evaluation row that is attached
 * to every result.
 */
using FluentValidation;
using FluentValidation.Results;
using Mapster;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using WelveLia.Application.Interfaces.TableManagement;
using WelveLia.Application.Validators;
using WelveLia.Domain.ProcessModeling.Entities.Configuration;
using WelveLia.Domain.ProcessModeling.Entities.DataSets;
using WelveLia.Domain.ProcessModeling.Entities.Map;
using WelveLia.Domain.ProcessModeling.Entities.Map.Projections;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Projections.Models;
using WelveLia.Projections.Models.Properties;
using WelveLia.Shared.Constants;
using Semver;

namespace WelveLia.Services.TableManagement;

public partial class TableManagementService(
    ProcessJobDataContext context,
    IStringLocalizer<TableManagementService> localizer,
    IMapProjectionSyncEfService projectionSyncService,
    IProcessJobDataBulkMergeService mergeService,
    IClassifierValuesProvider valuesProvider,
    IBlobStorageService blobStorageService,
    [FromKeyedServices(DependencyEnrichmentMarker.Instance)]
    IDependencyEnrichmentService dependencyEnrichmentService,
    IEnumerable<AbstractValidator<TableManagementValueAssignment>> validators) : ITableManagementService
{
    /// <summary>
    /// Results come only from assignments that pass validation and match a loaded field. Within the
    /// loop, assignments that ProcessAssignment marks invalid get no result.
    /// </summary>
    public async Task<TableManagementPreviewDto> PreviewAsync(TableManagementPreviewRequestDto request, CancellationToken cancellationToken)
    {
        var table = await LoadTable(request.ProcessJobId, request.TableKey, cancellationToken: cancellationToken);
        var baseTable = GetBaseTable(table);
        // The same cache is passed to CreateAssignments and to enrichment, so analytic property
        // values loaded while building assignments can be reused during enrichment.
        var analyticPropertyCache = new AnalyticPropertyValidationCache();
        var assignments = await CreateAssignments(request, analyticPropertyCache, cancellationToken);

        // The fields of all assignments are enriched in one call; the result supplies the current
        // and original values used for history.
        var result = await dependencyEnrichmentService.EnrichAssignmentsAsync(assignments.Select(static v => v.Field).ToList(), analyticPropertyCache, cancellationToken);
        // History is appended only when the request carries no value and the value is not the
        // current row value. If the caller sends an empty value for a field whose row holds
        // something else, the enriched value gets the history from result.Current and
        // result.Original.
        var enrichedAssignments = assignments
            .Select(v => v with { Value = v is { IsCurrentRowValue: false, HasCallerProvidedValue: false } ? AssignmentValueResolver.AppendHistory(v.Value, result.Current, result.Original) : v.Value })
            .ToList();

        var enrichmentContext = await GetEnrichmentContext(table, enrichedAssignments, result, cancellationToken);
        // The context row comes from the first assignment; an empty assignment list gives a null
        // row.
        var ctx = new TableManagementExecutionContext(assignments.FirstOrDefault()?.Row, new Dictionary<Guid, object?>(), enrichmentContext);
        // enrichedAssignments was built by Select over assignments, so Zip pairs each assignment
        // with its own enriched copy, by position.
        foreach (var (assignment, enrichedAssignment) in assignments.Zip(enrichedAssignments))
        {
            // System tables are not row-based. The previous value is read from the base table, the
            // assignment counts as valid, and ProcessAssignment is not called.
            if (table.Type == ProcessJobDataTableTypes.System)
            {
                var (_, systemPreviousValue, _) = baseTable.GetFieldValue(assignment.Field.Field);
                ctx.IsValid = true;
                ctx.Results.Add(AssignmentValueResolver.BuildSuccessResult(assignment, enrichedAssignment, assignment.ExclusionKeyValue, systemPreviousValue, previewResultContext: ctx.PreviewResultContext));
                continue;
            }

            // The target row is the one whose exclusion-key field equals the assignment's
            // exclusion key. When no row matches, an empty dictionary stands in for it and the
            // preview describes a new row.
            var targetRow = FindTargetRow(table, TableManagementConstants.ExclusionSchema, assignment.ExclusionKeyValue);
            // The exclusion-key field is left out of the copied values and then added back with
            // the assignment's key value. ToDictionary throws if the row holds the same field name
            // twice.
            var currentFieldValues = targetRow?.Fields
                .Where(f => !string.Equals(f.Field, TableManagementConstants.ExclusionSchema, StringComparison.Ordinal))
                .ToDictionary(f => f.Field, f => f.Value)
                ?? [];
            // previousValue stays null when the row does not contain the assigned field.
            currentFieldValues.TryGetValue(assignment.Field.Field, out var previousValue);

            // ProcessAssignment sets ctx.IsValid and fills the EvaluatedTargetFields and
            // EvaluatedExclusionKeys entries that are read below.
            await ProcessAssignment(assignment, enrichedAssignment, table, ctx, cancellationToken);

            if (!ctx.IsValid)
                continue;

            // The indexer throws if ProcessAssignment left no evaluated value for this field key.
            var evaluatedValue = ctx.EvaluatedTargetFields[enrichedAssignment.Field.Key];
            var resultRow = new ProcessJobDataRow
            {
                Fields = []
            };
            foreach (var field in currentFieldValues)
                resultRow.Fields.Add(new ProcessJobDataField { Field = field.Key, Value = field.Value });
            if (!currentFieldValues.ContainsKey(TableManagementConstants.ExclusionSchema))
                resultRow.Fields.Add(new ProcessJobDataField { Field = TableManagementConstants.ExclusionSchema, Value = assignment.ExclusionKeyValue });
            // The assigned field is written over with the evaluated value on the copied row before
            // the merge, so the merge and evaluation see the new value.
            resultRow.AsFieldDictionary()[assignment.Field.Field] = evaluatedValue;
            ValueMerger.Instance.MergeAssignedValues(table, resultRow);

            TableRowEvaluationContext? rowEvaluationContext = null;
            // Only Actions tables get per-row lifecycle, start and end columns and a row
            // evaluation context. Other types keep a null row context.
            if (table.Type == ProcessJobDataTableTypes.Actions)
            {
                var mergedFields = resultRow.AsFieldDictionary();
                var lifecycle = ProcessJobDataEvaluator.Instance.Evaluate(table, resultRow);
                var statusFieldRef = lifecycle.StatusFieldName;
                var effectiveStatus = lifecycle.EffectiveStatus;
                var statusIndex = TableActionRowStatuses.Indexes.TryGetValue(effectiveStatus, out var parsed) ? parsed : TableActionRowStatuses.Indexes[TableActionRowStatuses.Todo];
                ctx.PreviewResultContext[TableManagementConstants.PreviewColumnStatusIndex] = new ProcessJobDataField
                {
                    Field = statusFieldRef,
                    Value = ClassifierValue.Instance.GetValue(
                        TableActionRowStatuses.Get(effectiveStatus),
                        statusIndex,
                        TableActionRowStatuses.IndexKey)
                };
                // TryEvaluate returns null when it gives no text; in that case the start or end
                // column is not set for this row.
                var startText = ProcessJobDataEvaluator.Instance.TryEvaluate(table.StartExpression, Array.Empty<TableRowEvaluationContext>(), mergedFields);
                var endText = ProcessJobDataEvaluator.Instance.TryEvaluate(table.EndExpression, Array.Empty<TableRowEvaluationContext>(), mergedFields);
                if (startText is not null)
                    ctx.PreviewResultContext[TableManagementConstants.PreviewColumnStart] = new ProcessJobDataField { Field = table.StartField, Value = startText };
                if (endText is not null)
                    ctx.PreviewResultContext[TableManagementConstants.PreviewColumnEnd] = new ProcessJobDataField { Field = table.EndField, Value = endText };
                // If enrichment returns no rows, the result carries no row context.
                var enrichedRows = await enrichmentContext.EnrichRightValuesAsync(new[] { resultRow }, table.Fields, cancellationToken);
                rowEvaluationContext = enrichedRows.Any()
                    ? ProcessJobDataEvaluator.Instance.BuildRowEvaluationContext(enrichedRows.First(), table)
                    : null;
            }

            // The result reads the evaluated target field and exclusion key by
            // assignment.KeyValue.
            ctx.Results.Add(AssignmentValueResolver.BuildSuccessResult(
                assignment,
                enrichedAssignment,
                ctx.EvaluatedTargetFields[assignment.KeyValue],
                previousValue,
                evaluatedKey: ctx.EvaluatedExclusionKeys[assignment.KeyValue],
                rowContext: rowEvaluationContext));
        }

        // Runs only when at least one result is an Assign on an Actions or PmActivities base
        // table. The status, start and end columns set per row in the loop are overwritten with
        // values computed from one clone holding all collected values.
        if (ctx.Results.Any(r => r.Operation == TableManagementOperations.Assign)
                && (baseTable.Type == ProcessJobDataTableTypes.Actions
                    || baseTable.Type == ProcessJobDataTableTypes.PmActivities))
        {
            var cloned = CloneWithCollectedValues(baseTable, ctx.Results);
            var enriched = await enrichmentContext.EnrichRightValuesAsync(new[] { cloned }, baseTable.Fields, cancellationToken);
            // PmActivities results get a null row context here; only Actions builds one.
            var rowContext = baseTable.Type == ProcessJobDataTableTypes.Actions
                ? ProcessJobDataEvaluator.Instance.BuildRowEvaluationContext(enriched.First(), baseTable)
                : null;

            var startText = ProcessJobDataEvaluator.Instance.TryEvaluate(baseTable.StartExpression, Array.Empty<TableRowEvaluationContext>(), enriched.First().AsFieldDictionary());
            var endText = ProcessJobDataEvaluator.Instance.TryEvaluate(baseTable.EndExpression, Array.Empty<TableRowEvaluationContext>(), enriched.First().AsFieldDictionary());
            if (startText is not null)
                ctx.PreviewResultContext[TableManagementConstants.PreviewColumnStart] = new ProcessJobDataField { Field = baseTable.StartField, Value = startText };
            if (endText is not null)
                ctx.PreviewResultContext[TableManagementConstants.PreviewColumnEnd] = new ProcessJobDataField { Field = baseTable.EndField, Value = endText };

            var mergedFields = enriched.First().AsFieldDictionary();
            var lifecycle = ProcessJobDataEvaluator.Instance.Evaluate(baseTable, enriched.First());
            var statusFieldRef = lifecycle.StatusFieldName;
            var effectiveStatus = lifecycle.EffectiveStatus;
            var statusIndex = TableActionRowStatuses.Indexes.TryGetValue(effectiveStatus, out var parsed) ? parsed : TableActionRowStatuses.Indexes[TableActionRowStatuses.Todo];

            ctx.PreviewResultContext[TableManagementConstants.PreviewColumnStatusIndex] = new ProcessJobDataField
            {
                Field = statusFieldRef,
                Value = ClassifierValue.Instance.GetValue(
                    TableActionRowStatuses.Get(effectiveStatus),
                    statusIndex,
                    TableActionRowStatuses.IndexKey)
            };

            // Each Assign result takes the enriched clone's value for its field. The old value
            // stays when the field is not available or BuildFieldValue returns null.
            foreach (var assignResult in ctx.Results.Where(r => r.Operation == TableManagementOperations.Assign))
            {
                var (currentIdx, currentBase, _) = enriched.First().GetFieldValue(assignResult.FieldKey);
                if (currentIdx != ClassifierValue.NotAvailableIndex)
                    assignResult.Value = ProcessJobDataEvaluator.Instance.BuildFieldValue(ClassifierValue.Instance.GetValue(currentBase, currentIdx, string.Empty)) ?? assignResult.Value;
                assignResult.RowContext = rowContext;
            }
        }

        // Only preview columns whose entry has a data type are enriched. ToDictionary keys them by
        // field name, using ordinal comparison, and throws on duplicates.
        var evalFields = ctx.PreviewResultContext.Values.Where(f => f.Entry?.DataType != null).ToList();
        var enrichedEvalFields = await enrichmentContext.EnrichRightValuesAsync(evalFields, cancellationToken);
        var evalRow = new TableManagementEvaluationRow(enrichedEvalFields.ToDictionary(f => f.Field, f => f.Value, StringComparer.Ordinal));
        // The same evaluation row is attached to every result as a copy made with `with`.
        var resultsWithContext = ctx.Results.Select(result => result with { EvaluationContext = evalRow }).ToList();

        return new TableManagementPreviewDto { Results = resultsWithContext };
    }

    /// <summary>
    /// Validates the raw assignments, checks their exclusion keys, loads the matching fields,
    /// preloads analytic property values and scenario catalogs, and pairs each assignment with its
    /// field and the current row values.
    /// </summary>
    private async Task<List<TableManagementEnrichedAssignment>> CreateAssignments(TableManagementPreviewRequestDto request, AnalyticPropertyValidationCache analyticPropertyCache, CancellationToken cancellationToken)
    {
        // Only the first registered validator is used. Assignments with a null value run the clear
        // rule set, all others the assign rule set.
        var preResult = TableManagementService.WrapAssignments(request.Assignments)
            .Select(value => new
            {
                Value = value,
                Validation = validators.First().Validate(
                    new ValidationContext<TableManagementValueAssignment>(value),
                    opt => opt.IncludeRuleSets(value.IsNull ? TableManagementConstants.ClearValueRuleSet : TableManagementConstants.AssignValueRuleSet))
            })
            .ToList();
        // Throws if any assignment fails validation, before any database work.
        TableManagementService.ThrowIfInvalid(preResult.Select(item => item.Validation).ToArray());

        var preAssignments = preResult.Select(item => item.Value).ToList();

        await mergeService.ValidateExclusionsAsync(
            request.ProcessJobId,
            request.TableKey,
            preAssignments.Select(v => v.ExclusionKeyValue),
            cancellationToken);

        // The table-key and field-key Contains filters match independently, so a field can load
        // whose table key comes from one assignment and whose field key comes from another. The
        // pair lookup below drops such fields.
        var fields = await context.ProcessJobDataFields
            .Where(f => preAssignments.Select(v => v.Reference.TableKey).Contains(f.Table.Key)
                        && preAssignments.Select(v => v.Reference.FieldKey).Contains(f.Field.Key)
                        && f.Job.Key == request.ProcessJobId)
            .Include(f => f.Field.ClassifierSource)
            .Include(f => f.Field.QualifierClassifierSource)
            .Include(f => f.Table.TaskType)
            .Include(f => f.Job.Process.Team.Organization)
            .Include(f => f.Job.Process.Team.SubscriptionInfo)
            .ToListAsync(cancellationToken);

        // ToDictionary throws when two assignments target the same table and field pair. IndexOf
        // returns the first matching position.
        var indexByTableField = preAssignments.ToDictionary(v => (v.Reference.TableKey, v.Reference.FieldKey), v => preAssignments.IndexOf(v));
        var result = fields.Where(field => indexByTableField.ContainsKey((field.Table.Key, field.Field.Key))).Select(field => new
        {
            Assignment = preAssignments[indexByTableField[(field.Table.Key, field.Field.Key)]],
            Field = field
        }).ToList();

        var analyticFields = result
            .Where(r => ProcessJobDataFieldTypes.Get(r.Field.Field.FieldType.Key) == ProcessJobDataFieldTypes.Analytic)
            .ToList();

        var matchedValues = new List<AnalyticEffectivePropertyValue>();

        if (analyticFields.Count > 0)
        {
            // One lookup request is built per analytic field. The version is normalized with
            // optional minor and patch parts, so "2" becomes "2.0.0". Each entry's first assigned
            // property template id is used both as the template id and to filter the scenario
            // types.
            var analyticReferences = analyticFields
                .Select(x => new AnalyticEffectiveValueLookupRequestDto
                {
                    AssignedOn = DateTime.UtcNow,
                    Username = $"{request.UserDto.FirstName} {request.UserDto.LastName}",
                    Values = DependencyEnrichmentHelper.SplitValues(x.Assignment.Value),
                    PropertyTemplateIds = [.. x.Field.Entries.Select(entry => entry.AssignedPropertyTemplateId[0])],
                    ScenarioTypeKeys = [.. x.Field.Entries.SelectMany(entry => ProcessScenarioTypes.Types
                        .Where(type => DependencyEnrichmentHelper.EnrichableScenarioTypeKeys.Contains(type.Key))
                        .Where(type => ScenarioTypeSupported(type.Source, entry.AssignedPropertyTemplateId[0]))
                        .Select(type => type.Key))],
                    Team = new AnalyticTeamContextDto
                    {
                        Key = x.Field.Table.Job.Process.Team.Key,
                        SubscriptionKey = x.Field.Table.Job.Process.Team.SubscriptionKey,
                        Type = ProcessTypes.Get(x.Field.Table.Job.Process.Type),
                        OrganizationKey = x.Field.Table.Job.Process.Team.Organization.Key,
                        SubscriptionLicenseKey = x.Field.Table.Job.Process.Team.SubscriptionInfo?.LicenseKey,
                        OwnershipType = x.Field.Table.Job.Process.Team.Organization.Type,
                    },
                    VersionString = $"{SemVersion.Parse(x.Field.Field.Version, SemVersionStyles.OptionalMinorPatch):M.m.p}",
                    Pipelines = x.Field.Table.PipelineKey is null ? [] : [
                        new AnalyticPipelineDto
                        {
                            PipelineKey = x.Field.Table.PipelineKey,
                            PipelineName = x.Field.Table.Pipeline?.Title ?? string.Empty,
                        }
                    ],
                    Tasks = x.Field.Table.Configurations
                        .Where(t => t.Map is not null)
                        .Select(t => new AnalyticTaskDto
                        {
                            MapTaskId = t.Key,
                            TaskName = t.Title.Text,
                            MapKey = t.Map!.Key,
                            MapName = t.Map.Title,
                            MapVersionCode = t.Map.VersionCode,
                            MapVersionString = $"{SemVersion.Parse(t.Map.Version, SemVersionStyles.OptionalMinorPatch):M.m.p}",
                            MapClosedOn = t.Map.ClosedOn,
                            MapStartedOn = t.Map.StartedOn,
                        }).ToList()
                }
            ).ToList();

            // The cache loads through the values provider only what it has not already loaded.
            var propertyValues = await analyticPropertyCache.GetOrLoadAsync(
                analyticReferences,
                key => valuesProvider.GetEffectiveValues(key, cancellationToken),
                cancellationToken);
            matchedValues.AddRange(propertyValues.SelectMany(item => item.Elements));
        }

        // Assignments on Scenarios tables preload the enrichment service's scenario catalog cache
        // before PreviewAsync calls EnrichAssignmentsAsync.
        var scenarioAssignments = result
            .Where(r => r.Field.Table.Type == ProcessJobDataTableTypes.Scenarios)
            .Select(r => r.Assignment)
            .ToList();
        if (scenarioAssignments.Count > 0)
        {
            await dependencyEnrichmentService.LoadScenarioCatalogCacheAsync(scenarioAssignments, cancellationToken);
        }

        return result.Select(r =>
            {
                // Current values are read from the field's own table, then normalized by
                // NormalizeIdValue using the field identity, or the exclusion-schema semantics for
                // the key.
                var currentExclusionKeyValue = TableManagementService.GetCurrentRowFieldValue(r.Field.Table, TableManagementConstants.ExclusionSchema, r.Assignment.ExclusionKeyValue);
                var currentAssignmentValue = TableManagementService.GetCurrentRowFieldValue(r.Field.Table, r.Field.Field.Key, r.Assignment.ExclusionKeyValue);
                var exclusionSemantics = r.Field.Table.Fields.ResolveExclusionSchemaSemantics(r.Field.Table.Type);
                return new TableManagementEnrichedAssignment(
                    r.Assignment,
                    r.Field,
                    NormalizeIdValue(r.Field.Field.Identity, currentAssignmentValue),
                    NormalizeIdValue(exclusionSemantics, currentExclusionKeyValue),
                    []);
            })
            .ToList();
    }

    private sealed record TableManagementAssignmentOperation(
        TableManagementValueAssignment Value,
        string ExclusionKeyValue,
        ProcessJobDataField Field);

    /// <summary>
    /// Carries an assignment, its loaded field and that field's current row values through
    /// enrichment.
    /// </summary>
    private sealed record TableManagementEnrichedAssignment(
        TableManagementValueAssignment Value,
        ProcessJobDataField Field,
        string? CurrentValue,
        string? CurrentExclusionKeyValue,
        List<ProcessJobDataFieldEntry> MatchedEntries)
    {
        /// <summary>
        /// Delegates to AssignmentValueResolver to decide whether the assigned value matches the
        /// current row value.
        /// </summary>
        public bool IsCurrentRowValue => AssignmentValueResolver.IsCurrentRowValue(Value, CurrentValue);

        /// <summary>
        /// A null or empty string counts as no value given by the caller.
        /// </summary>
        public bool HasCallerProvidedValue => !string.IsNullOrEmpty(Value.Value);
    }

    /// <summary>
    /// For System tables the base value is used. Other tables are searched for the row whose
    /// exclusion key matches the requested value. A field missing from that row yields an empty string.
    /// </summary>
    private static string? GetCurrentRowFieldValue(ProcessJobDataTable table, string fieldKey, string requestedValue)
    {
        // For non-System tables, no matching row gives null, while a matching row that lacks the
        // field gives an empty string. Rows without an exclusion field only match an empty
        // requested value.
        return table.Type == ProcessJobDataTableTypes.System
            ? table.GetFieldValue(fieldKey).BaseValue
            : table.Rows.FirstOrDefault(row => string.Equals(row.AsFieldDictionary().GetValueOrDefault(TableManagementConstants.ExclusionSchema, string.Empty), requestedValue, StringComparison.Ordinal))?.AsFieldDictionary().GetValueOrDefault(fieldKey, string.Empty);
    }
}

/*
 * Serves one business process's suppression-rule approval, event-log browsing (paged rows, schema
 * and attribute-value lookup), data-source deletion and people-graph queries, and adds private
 * helpers that validate and map process, event-type and object-type inputs. Each action first
 * calls _accessGuard.HasAccessIgnoringLicenseAsync and returns Forbid before reading any data:
 * changes need Owner, reads need Reader. Query parameters are normalised before they are packed
 * into query records for the event store or the social-network service: limits are clamped, empty
 * arrays and blank strings become null, and missing dates widen to DateTime.MinValue and MaxValue.
 * Deleting a data source follows a fixed order: a conflict check on a running job, the job
 * deletion, removal of that job's events, then a log line and an audit record.
 */
using System.Globalization;
using System.Security.Claims;
using System.Text.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using WelveLia.AI;
using WelveLia.AI.Models.Graph;
using WelveLia.AI.Models.Ocel;
using WelveLia.AI.Persistence;
using WelveLia.AI.Persistence.Entities;
using WelveLia.AI.Services.Audit;
using WelveLia.AI.Services.Graph;
using WelveLia.AI.Services.Ingestion;
using WelveLia.AI.Services.People;
using WelveLia.Infrastructure.Auth.ActionFilters;
using WelveLia.Infrastructure.Auth.Licence;
using WelveLia.Infrastructure.Features;
using WelveLia.Infrastructure.Utilities;
using WelveLia.Services.BusinessProcesses;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.Shared.Enums;

namespace WelveLia.ApiControllers.Ai;

public partial class BusinessProcessesController : ControllerBase
{
    /// <summary>
    /// Approval is the shared status helper called with RuleStatus.Active.
    /// </summary>
    [HttpPost("{id:guid}/insights/suppression-rules/{ruleId:guid}/approve")]
    public Task<IActionResult> ApproveSuppressionRule([LicenseEntityId] Guid id, Guid ruleId)
        => SetSuppressionRuleStatusAsync(id, ruleId, RuleStatus.Active);

    /// <summary>
    /// Rejection is the shared status helper called with RuleStatus.Rejected.
    /// </summary>
    [HttpPost("{id:guid}/insights/suppression-rules/{ruleId:guid}/reject")]
    public Task<IActionResult> RejectSuppressionRule([LicenseEntityId] Guid id, Guid ruleId)
        => SetSuppressionRuleStatusAsync(id, ruleId, RuleStatus.Rejected);

    /// <summary>
    /// The current status is not checked, so approving an already active rule just rewrites the
    /// same status and moves UpdatedAt forward.
    /// </summary>
    private async Task<IActionResult> SetSuppressionRuleStatusAsync(Guid id, Guid ruleId, RuleStatus status)
    {
        if (!await _accessGuard.HasAccessIgnoringLicenseAsync(User, id, AccessRole.Owner, HttpContext.RequestAborted))
        {
            return Forbid();
        }

        // The rule must match both ruleId and the process id, so a rule id that belongs to another
        // process gives 404 and is never changed.
        var rule = await _aiDbContext.InsightSuppressionRules
            .FirstOrDefaultAsync(item => item.Id == ruleId && item.BusinessProcessId == id, HttpContext.RequestAborted);
        if (rule is null)
        {
            return NotFound();
        }

        rule.Status = status;
        rule.UpdatedAt = DateTime.UtcNow;
        await _aiDbContext.SaveChangesAsync(HttpContext.RequestAborted);
        return NoContent();
    }

    /// <summary>
    /// Read-only existence check that reaches the process through the insight's ProcessMap;
    /// AsNoTracking keeps the context from tracking anything for it.
    /// </summary>
    private Task<bool> InsightBelongsToProcessAsync(Guid businessProcessId, Guid insightId)
        => _aiDbContext.PigInsights
            .AsNoTracking()
            .AnyAsync(insight => insight.Id == insightId && insight.ProcessMap.BusinessProcessId == businessProcessId,
                HttpContext.RequestAborted);

    /// <summary>
    /// Returns null, never throws, for blank input, for JSON that deserializes to null (the literal
    /// null), and for malformed JSON.
    /// </summary>
    private static InsightEvidenceDto? ParseEvidence(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        try
        {
            var parsed = JsonSerializer.Deserialize<InsightEvidenceDto>(raw, EvidenceJsonOptions);
            // The with-expression copies the record and swaps a missing Anomalies for an empty
            // array, so any non-null result can be enumerated without a null check.
            return parsed is null
                ? null
                : parsed with { Anomalies = parsed.Anomalies ?? Array.Empty<EvidenceAnomalyDto>() };
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Returns one page of events plus the total count; Reader access is enough.
    /// </summary>
    [HttpGet("{id:guid}/events")]
    [ProducesResponseType(typeof(EventLogPageDto), StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status400BadRequest)]
    [ProducesResponseType(StatusCodes.Status403Forbidden)]
    public async Task<IActionResult> GetEventLog(
        [LicenseEntityId] Guid id,
        [FromQuery] int offset = 0,
        [FromQuery] int limit = 100,
        [FromQuery] EventLogSortField sortBy = EventLogSortField.Timestamp,
        [FromQuery] string? sortAttribute = null,
        [FromQuery] bool desc = true,
        [FromQuery] DateTime? from = null,
        [FromQuery] DateTime? to = null,
        [FromQuery] string[]? sourceSystems = null,
        [FromQuery] Guid[]? ingestionJobIds = null,
        [FromQuery] int[]? tiers = null,
        [FromQuery] string? search = null)
    {
        if (!await _accessGuard.HasAccessIgnoringLicenseAsync(User, id, AccessRole.Reader, HttpContext.RequestAborted))
        {
            return Forbid();
        }

        // Bounds the page size and start position, e.g. limit 0 becomes 1, limit 5000 becomes
        // 1000, and offset -20 becomes 0.
        var pageSize = Math.Clamp(limit, 1, 1000);
        var pageOffset = Math.Max(0, offset);
        // Offsets past MaxEventLogBrowseDepth are refused with 400, and the message asks the
        // caller to narrow the filter or the date range.
        if (pageOffset > MaxEventLogBrowseDepth)
        {
            return BadRequest(new { error = "Слишком глубокая прокрутка журнала — уточните фильтр или диапазон дат." });
        }

        // Blank sortAttribute and empty filter arrays become null, so the store gets null rather
        // than an empty set. Tier numbers arrive as ints and are narrowed to byte. Search is
        // passed through unchanged, and the last argument is always null here.
        var query = new EventLogQuery(
            id,
            pageOffset,
            pageSize,
            sortBy,
            string.IsNullOrWhiteSpace(sortAttribute) ? null : sortAttribute,
            desc,
            from,
            to,
            sourceSystems is { Length: > 0 } ? sourceSystems : null,
            ingestionJobIds is { Length: > 0 } ? ingestionJobIds : null,
            tiers is { Length: > 0 } ? tiers.Select(tier => (byte)tier).ToArray() : null,
            search,
            null);

        var page = await _ocelEventStore.QueryEventLogAsync(query, HttpContext.RequestAborted);
        // Rows are projected one to one, and the attribution tier enum is sent as its name string.
        var rows = page.Rows
            .Select(ocelEvent => new EventLogRowDto(
                ocelEvent.EventId,
                ocelEvent.Timestamp,
                ocelEvent.Activity,
                ocelEvent.SourceSystem,
                ocelEvent.IngestionJobId,
                ocelEvent.DurationSeconds,
                ocelEvent.AttributionTier.ToString(),
                ocelEvent.Metadata))
            .ToList();
        // For example, offset 200 with 100 rows and a total of 350 gives 300 < 350, so true; at
        // offset 300 with 50 rows, 350 < 350 is false.
        var hasMore = pageOffset + rows.Count < page.Total;

        return Ok(new EventLogPageDto(rows, page.Total, hasMore));
    }

    /// <summary>
    /// Lists the metadata keys, source systems and tiers found in this process's events, for
    /// building filters.
    /// </summary>
    [HttpGet("{id:guid}/events/schema")]
    [ProducesResponseType(typeof(EventLogSchemaDto), StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status403Forbidden)]
    public async Task<IActionResult> GetEventLogSchema([LicenseEntityId] Guid id)
    {
        if (!await _accessGuard.HasAccessIgnoringLicenseAsync(User, id, AccessRole.Reader, HttpContext.RequestAborted))
        {
            return Forbid();
        }

        var schema = await _ocelEventStore.GetEventLogSchemaAsync(id, HttpContext.RequestAborted);
        // Tiers are formatted with the invariant culture, so the strings do not depend on the
        // server's culture settings.
        var tierNames = schema.Tiers
            .Select(tier => tier.ToString(CultureInfo.InvariantCulture))
            .ToList();

        return Ok(new EventLogSchemaDto(schema.MetadataKeys, schema.SourceSystems, tierNames));
    }

    /// <summary>
    /// Pages through distinct values of one metadata attribute, optionally narrowed by a search
    /// string.
    /// </summary>
    [HttpGet("{id:guid}/events/attribute-values")]
    [ProducesResponseType(typeof(EventLogAttributeValuesDto), StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status403Forbidden)]
    public async Task<IActionResult> GetEventLogAttributeValues(
        [LicenseEntityId] Guid id,
        [FromQuery] string? attributeKey,
        [FromQuery] string? search,
        [FromQuery] int limit = 30,
        [FromQuery] int offset = 0)
    {
        if (!await _accessGuard.HasAccessIgnoringLicenseAsync(User, id, AccessRole.Reader, HttpContext.RequestAborted))
        {
            return Forbid();
        }

        // A blank key returns an empty page with hasMore false, without calling the store.
        if (string.IsNullOrWhiteSpace(attributeKey))
        {
            return Ok(new EventLogAttributeValuesDto(Array.Empty<string>(), false));
        }

        // Page size is kept in the range 1 to 100; a negative offset is raised to 0 in the call
        // below.
        var pageSize = Math.Clamp(limit, 1, 100);
        // Запрашиваем на одно значение больше, чтобы понять, есть ли следующая страница.
        var values = await _ocelEventStore.SearchAttributeValuesAsync(
            id, attributeKey, search ?? string.Empty, pageSize + 1, Math.Max(0, offset), HttpContext.RequestAborted);
        // With pageSize 30 the store is asked for 31 values: if 31 come back, hasMore is true and
        // only the first 30 are sent; if 30 or fewer come back, the list is sent as is.
        var hasMore = values.Count > pageSize;
        IReadOnlyList<string> page = hasMore ? values.Take(pageSize).ToList() : values;

        return Ok(new EventLogAttributeValuesDto(page, hasMore));
    }

    /// <summary>
    /// Deletes an ingestion job and its events; Owner access is required.
    /// </summary>
    [HttpDelete("{id:guid}/data-sources/{jobId:guid}")]
    public async Task<IActionResult> DeleteDataSource([LicenseEntityId] Guid id, Guid jobId)
    {
        if (!await _accessGuard.HasAccessIgnoringLicenseAsync(User, id, AccessRole.Owner, HttpContext.RequestAborted))
        {
            return Forbid();
        }

        var job = await _ingestionService.GetAsync(jobId, HttpContext.RequestAborted);
        // Conflict is returned only when the job exists, belongs to this process, is Pending or
        // Processing, and is not an operator push. Operator-push jobs can therefore be deleted
        // while in those states.
        if (job is not null
            && job.BusinessProcessId == id
            && (job.Status is IngestionStatus.Pending or IngestionStatus.Processing)
            && job.Source != IngestionSource.OperatorPush)
        {
            return Conflict(new { error = "Загрузка ещё выполняется — сначала отмените её" });
        }

        // DeleteJobAsync also receives the process id; false becomes 404, and events are removed
        // only after it returns true.
        var deleted = await _ingestionService.DeleteJobAsync(id, jobId, HttpContext.RequestAborted);
        if (!deleted)
        {
            return NotFound();
        }

        // Events are removed by process and job id after the job record is gone.
        await _ocelEventStore.DeleteByIngestionJobAsync(id, jobId, HttpContext.RequestAborted);
        _logger.LogInformation("Удалён источник данных job {JobId} в BP {BusinessProcessId}", jobId, id);
        // The audit entry records the acting user's id, read from the request's claims through
        // UserDto.
        await _businessAudit.RecordAsync(
            BusinessAuditEvent.DataSourceDeleted(id, jobId, new UserDto(User).Id),
            HttpContext.RequestAborted);

        return NoContent();
    }

    /// <summary>
    /// Builds the people graph for one window with optional source-system, activity and case
    /// filters.
    /// </summary>
    [HttpGet("{id:guid}/people-graph")]
    [ProducesResponseType(typeof(PeopleGraphResponseDto), StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status400BadRequest)]
    [ProducesResponseType(StatusCodes.Status403Forbidden)]
    [ProducesResponseType(StatusCodes.Status404NotFound)]
    public async Task<IActionResult> GetPeopleGraph(
        [LicenseEntityId] Guid id,
        [FromQuery] DateTime? from = null,
        [FromQuery] DateTime? to = null,
        [FromQuery] string[]? sourceSystems = null,
        [FromQuery] GraphAggregationLevel level = GraphAggregationLevel.People,
        [FromQuery] GraphMetric[]? metrics = null,
        [FromQuery] bool includeUnresolved = true,
        [FromQuery] bool anonymize = false,
        [FromQuery] string[]? activity = null,
        [FromQuery] string? caseId = null)
    {
        if (!await _accessGuard.HasAccessIgnoringLicenseAsync(User, id, AccessRole.Reader, HttpContext.RequestAborted))
        {
            return Forbid();
        }

        var ct = HttpContext.RequestAborted;
        // The process must exist; this is checked after access, so a caller without access gets
        // 403 even for an unknown id.
        if (!await _aiDbContext.BusinessProcesses.AnyAsync(bp => bp.Id == id, ct))
        {
            return NotFound(new { error = "Бизнес-процесс не найден" });
        }

        // An omitted bound means no limit on that side; equal bounds also fail the from < to check
        // and give 400.
        var windowFrom = from ?? DateTime.MinValue;
        var windowTo = to ?? DateTime.MaxValue;
        if (windowFrom >= windowTo)
        {
            return BadRequest(new { error = "from должен быть строго раньше to" });
        }

        // With no metrics requested, the graph uses Handover, WorkingTogether and Subcontracting.
        var selectedMetrics = metrics is { Length: > 0 }
            ? metrics
            : new[] { GraphMetric.Handover, GraphMetric.WorkingTogether, GraphMetric.Subcontracting };

        // Empty activity lists and blank case ids become null, so those filters are not sent.
        var query = new PeopleGraphQuery(
            windowFrom,
            windowTo,
            sourceSystems is { Length: > 0 } ? sourceSystems : null,
            level,
            selectedMetrics,
            includeUnresolved,
            anonymize,
            activity is { Length: > 0 } ? activity : null,
            string.IsNullOrWhiteSpace(caseId) ? null : caseId);

        var result = await _socialNetworkService.BuildPeopleGraphAsync(id, query, ct);
        // The service result is returned through PeopleGraphResponseMapper rather than directly.
        return Ok(PeopleGraphResponseMapper.ToDto(result));
    }

    /// <summary>
    /// Lists the activities of one performer, identified by key, within an optional window.
    /// </summary>
    [HttpGet("{id:guid}/people-graph/performer-activities")]
    [ProducesResponseType(typeof(string[]), StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status400BadRequest)]
    [ProducesResponseType(StatusCodes.Status403Forbidden)]
    [ProducesResponseType(StatusCodes.Status404NotFound)]
    public async Task<IActionResult> GetPerformerActivities(
        [LicenseEntityId] Guid id,
        [FromQuery] string? key,
        [FromQuery] DateTime? from = null,
        [FromQuery] DateTime? to = null)
    {
        if (!await _accessGuard.HasAccessIgnoringLicenseAsync(User, id, AccessRole.Reader, HttpContext.RequestAborted))
        {
            return Forbid();
        }

        // A missing key is rejected before the process lookup, so it gives 400 even for an unknown
        // process.
        if (string.IsNullOrWhiteSpace(key))
        {
            return BadRequest(new { error = "key обязателен" });
        }

        var ct = HttpContext.RequestAborted;
        if (!await _aiDbContext.BusinessProcesses.AnyAsync(bp => bp.Id == id, ct))
        {
            return NotFound(new { error = "Бизнес-процесс не найден" });
        }

        var windowFrom = from ?? DateTime.MinValue;
        var windowTo = to ?? DateTime.MaxValue;
        if (windowFrom >= windowTo)
        {
            return BadRequest(new { error = "from должен быть строго раньше to" });
        }

        var activities = await _socialNetworkService.GetPerformerActivitiesAsync(id, key, windowFrom, windowTo, ct);
        return Ok(activities);
    }

    /// <summary>
    /// Compares two windows of the same process. The compare service comes from the request's
    /// services, not from a controller field.
    /// </summary>
    [HttpGet("{id:guid}/people-graph/compare")]
    [ProducesResponseType(typeof(PeopleGraphCompareResult), StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status400BadRequest)]
    [ProducesResponseType(StatusCodes.Status403Forbidden)]
    [ProducesResponseType(StatusCodes.Status404NotFound)]
    public async Task<IActionResult> GetPeopleGraphCompare(
        [LicenseEntityId] Guid id,
        [FromServices] IPeopleGraphCompareService compareService,
        [FromQuery] DateTime baselineFrom,
        [FromQuery] DateTime baselineTo,
        [FromQuery] DateTime candidateFrom,
        [FromQuery] DateTime candidateTo,
        [FromQuery] GraphAggregationLevel level = GraphAggregationLevel.People,
        [FromQuery] GraphMetric[]? metrics = null,
        [FromQuery] bool includeUnresolved = true,
        [FromQuery] bool anonymize = false,
        [FromQuery] string[]? sourceSystems = null)
    {
        if (!await _accessGuard.HasAccessIgnoringLicenseAsync(User, id, AccessRole.Reader, HttpContext.RequestAborted))
        {
            return Forbid();
        }

        // Both windows must be strictly ordered; this runs before the process lookup, unlike the
        // single-window actions.
        if (baselineFrom >= baselineTo || candidateFrom >= candidateTo)
        {
            return BadRequest(new { error = "from должен быть строго раньше to в каждом окне" });
        }

        var ct = HttpContext.RequestAborted;
        if (!await _aiDbContext.BusinessProcesses.AnyAsync(bp => bp.Id == id, ct))
        {
            return NotFound(new { error = "Бизнес-процесс не найден" });
        }

        var selectedMetrics = metrics is { Length: > 0 }
            ? metrics
            : new[] { GraphMetric.Handover, GraphMetric.WorkingTogether, GraphMetric.Subcontracting };

        // The shared query holds the baseline window and no activity or case filter; the candidate
        // window is passed to CompareAsync as separate arguments.
        var query = new PeopleGraphQuery(
            baselineFrom,
            baselineTo,
            sourceSystems is { Length: > 0 } ? sourceSystems : null,
            level,
            selectedMetrics,
            includeUnresolved,
            anonymize,
            null,
            null);

        var result = await compareService.CompareAsync(id, baselineFrom, baselineTo, candidateFrom, candidateTo, query, ct);
        return Ok(result);
    }

    /// <summary>
    /// Operator pushes get the fixed connector label. Otherwise the file extension is upper-cased
    /// without its dot, e.g. "report.xlsx" gives "XLSX", while a null name or a name without an
    /// extension gives "—".
    /// </summary>
    private static string DataSourceFormat(string? fileName, IngestionSource source)
    {
        if (source == IngestionSource.OperatorPush)
        {
            return "Коннектор";
        }

        var extension = Path.GetExtension(fileName ?? string.Empty).TrimStart('.').ToUpperInvariant();
        return string.IsNullOrEmpty(extension) ? "—" : extension;
    }

    /// <summary>
    /// A positive request is returned as is. Zero, negative or null fall back to the process's
    /// DefaultWindowDays, and the result is null when no process has that id, because the
    /// projection is cast to int?.
    /// </summary>
    private async Task<int?> ResolveWindowDaysAsync(Guid id, int? requested, CancellationToken ct)
    {
        if (requested is > 0)
        {
            return requested;
        }

        return await _aiDbContext.BusinessProcesses
            .Where(bp => bp.Id == id)
            .Select(bp => (int?)bp.DefaultWindowDays)
            .FirstOrDefaultAsync(ct);
    }

    /// <summary>
    /// Returns the first failed rule's message, or null when the name is 1-256 non-blank
    /// characters, MapVersionPolicy is in BusinessProcessMapVersionPolicy.All, and
    /// DefaultWindowDays is 1 to 3650.
    /// </summary>
    private static string? ValidateInput(BusinessProcessInput input)
    {
        if (string.IsNullOrWhiteSpace(input.Name) || input.Name.Length > 256)
        {
            return "Имя обязательно (1-256 символов)";
        }

        if (!BusinessProcessMapVersionPolicy.All.Contains(input.MapVersionPolicy))
        {
            return "Недопустимый MapVersionPolicy: " + input.MapVersionPolicy;
        }

        if (input.DefaultWindowDays < 1 || input.DefaultWindowDays > 3650)
        {
            return "DefaultWindowDays должно быть в [1, 3650]";
        }

        return null;
    }

    /// <summary>
    /// Requires a non-blank event type of at most 256 characters and attribute filters that pass
    /// IsValidConditionsJson.
    /// </summary>
    private static string? ValidateEventTypeInput(EventTypeInput input)
    {
        if (string.IsNullOrWhiteSpace(input.EventType) || input.EventType.Length > 256)
        {
            return "EventType обязателен (1-256 символов)";
        }

        if (!IsValidConditionsJson(input.AttributeFiltersJson))
        {
            return "AttributeFiltersJson не разобран (ожидается JSON-массив условий)";
        }

        return null;
    }

    /// <summary>
    /// Type names are capped at 128 characters, and an id attribute is required before the filter
    /// JSON is checked.
    /// </summary>
    private static string? ValidateObjectTypeInput(ObjectTypeInput input)
    {
        if (string.IsNullOrWhiteSpace(input.TypeName) || input.TypeName.Length > 128)
        {
            return "TypeName обязателен (1-128 символов)";
        }

        if (string.IsNullOrWhiteSpace(input.IdAttribute))
        {
            return "IdAttribute обязателен — атрибут события с идентификатором объекта";
        }

        if (!IsValidConditionsJson(input.AttributeFiltersJson))
        {
            return "AttributeFiltersJson не разобран";
        }

        return null;
    }

    private static string BuildIdExtractionJson(string idAttribute, string typeName)
        => ObjectIdExtractionJson.Build(idAttribute, typeName);

    /// <summary>
    /// Reads the attribute of the first element of the rules array in the extraction JSON, and
    /// returns an empty string for malformed JSON, a missing rules property, an empty array, a
    /// missing attribute or a null value.
    /// </summary>
    private static string ParseIdAttribute(string idExtractionJson)
    {
        try
        {
            using var document = JsonDocument.Parse(idExtractionJson);
            if (document.RootElement.TryGetProperty("rules", out var rules)
                && rules.GetArrayLength() > 0
                && rules[0].TryGetProperty("attribute", out var attribute))
            {
                return attribute.GetString() ?? string.Empty;
            }
        }
        catch (JsonException)
        {
        }

        return string.Empty;
    }

    /// <summary>
    /// Builds the view from the stored definition, recovering the id attribute from its extraction
    /// JSON and sending the category enum as its name.
    /// </summary>
    private static ObjectTypeView ToObjectTypeView(ObjectTypeDefinition definition)
        => new(
            definition.Id,
            definition.TypeName,
            definition.SourceSystem,
            ParseIdAttribute(definition.IdExtractionJson),
            definition.Category.ToString(),
            definition.IsCaseIdentifier,
            definition.IsInScope,
            definition.AttributeFiltersJson);
}

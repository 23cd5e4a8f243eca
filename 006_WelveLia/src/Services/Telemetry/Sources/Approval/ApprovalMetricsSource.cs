/*
 * Writes one JSON snapshot of approval telemetry to a caller-supplied stream. LoadMetrics asks the
 * settings service whether approval mode is on, counts maps per current approval state only when
 * it is, and always builds per-template metrics from the templates, their stages, approvers and
 * deputies, plus usage counts grouped from approval processes. Serialization uses snake_case names
 * and enum values and omits nulls, so the map counts vanish from the output when approval mode is
 * off.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.EntityFrameworkCore;
using WelveLia.Common.Interfaces;
using WelveLia.Domain.ProcessModeling.Entities.ApprovalTemplates;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Services.Interfaces;
using WelveLia.Services.Telemetry.Sources.Approval.Schema;
using WelveLia.Services.Interfaces.Telemetry;

namespace WelveLia.Services.Telemetry.Sources.Approval;

/// <summary>
///     Provides telemetry metrics for approval process templates.
/// </summary>
internal sealed partial class ApprovalMetricsSource(
    ISettingsService settingsService,
    PSDatabaseContext databaseContext
) : IAnalyticMetricsSource, IScopedService {
    private ISettingsService settings = settingsService;
    private PSDatabaseContext psdb = databaseContext;

    /// <summary>
    /// Shared by every call; nulls are dropped, enums are written as snake_case strings rather than
    /// numbers, and output is indented.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new() {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.SnakeCaseLower) }
    };

    public string Name => "approval_metrics";
    public string Extension => ".json";

    public async ValueTask LoadMetrics(Stream destination, CancellationToken cancelToken) {
        var approvalEnabled = await settings.IsApprovalEnabled(cancelToken);

        // When approval is disabled no map query runs, and the null dictionary is omitted from the
        // JSON by the serializer options.
        var mapsByStatus = approvalEnabled ? await GetMapsByStatus(cancelToken) : null;
        var templates = await GetTemplates(cancelToken);

        var approvalMetrics = new ApprovalMetrics {
            MapsByStatus = mapsByStatus,
            Templates = templates,
            ApprovalModeEnabled = approvalEnabled
        };

        // Writes straight into the destination stream, which this method does not close.
        await JsonSerializer.SerializeAsync(destination, approvalMetrics, SerializerOptions, cancelToken);
    }

    /// <summary>
    /// Templates are read without change tracking, and the stage, approver and deputy collections
    /// are loaded with split queries instead of one wide join.
    /// </summary>
    private async Task<Dictionary<Guid, ApprovalTemplateMetrics>> GetTemplates(CancellationToken cancellationToken) {
        var templates = await psdb.ApprovalTemplates.AsNoTracking()
            .Include(t => t.Stages).ThenInclude(s => s.Approvers).ThenInclude(a => a.Deputies)
            .AsSplitQuery()
            .ToListAsync(cancellationToken);
        // Groups processes that have a template by template id; Total counts them all and Edited
        // only those with IsTemplateEdited set.
        var usage = await psdb.ApprovalProcesses
            .Where(p => p.ApprovalTemplateId != null)
            .GroupBy(p => p.ApprovalTemplateId!.Value)
            .Select(g => new { g.Key, Total = g.Count(), Edited = g.Count(p => p.IsTemplateEdited) })
            .ToDictionaryAsync(x => x.Key, cancellationToken);

        // A template with no processes has no usage entry, so GetValueOrDefault yields null and
        // both counts become 0. VoteLifetimeDays counts days from template creation to the stage
        // end, rounded up (2.1 days gives 3), and is null unless the limit is on and an end date
        // exists.
        return templates.ToDictionary(t => t.Id, t => new ApprovalTemplateMetrics {
            TemplateId = t.Id,
            AutoPublish = t.PublishImmediately,
            EditCount = usage.GetValueOrDefault(t.Id)?.Edited ?? 0,
            StagesCount = t.Stages.Count,
            TotalUsageCount = usage.GetValueOrDefault(t.Id)?.Total ?? 0,
            Stages = t.Stages.OrderBy(s => s.Order).Select(s => new ApprovalStageMetrics {
                ApproversCount = s.Approvers.Count,
                Deputies = s.Approvers.SelectMany(a => a.Deputies).ToArray(),
                VoteTimeLimitEnabled = s.LimitApprovalTime,
                VoteLifetimeDays = s.LimitApprovalTime && s.EndDateTime.HasValue
                    ? (int)Math.Ceiling((s.EndDateTime.Value - t.CreatedOn).TotalDays) : null,
                AbstainedVotesStatus = s.AbstainVoteStatus,
                AllowVoteChange = s.AllowVoteChange,
                ApprovalType = s.ApprovalType,
                CompletionPrinciple = s.SuccessPrinciple,
                CompletionPercentage = s.PercentageRequired
            }).ToArray()
        });
    }

    /// <summary>
    /// Only states held by at least one map appear as keys; a state with no maps is absent rather
    /// than 0.
    /// </summary>
    private Task<Dictionary<Shared.Enums.ApprovalState, int>> GetMapsByStatus(CancellationToken cancellationToken) {
        return psdb.Maps
            .Where(map => map.ApprovalProcess != null)
            .GroupBy(map => map.ApprovalProcess.CurrentState)
            .ToDictionaryAsync(group => group.Key, group => group.Count(), cancellationToken);
    }
}

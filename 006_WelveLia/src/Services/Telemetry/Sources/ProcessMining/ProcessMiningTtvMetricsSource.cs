/*
 * Exports per-project time-to-value data as indented JSON. Projects come from the telemetry
 * provider, their milestone times are read from the telemetry database in one query, and each
 * project is written as an object that joins both.
 */
namespace WelveLia.Services.Telemetry.Sources.ProcessMining;

using Microsoft.EntityFrameworkCore;
using WelveLia.AI.Services.Telemetry;
using WelveLia.Domain.Core.Telemetry.Entities;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Common.Interfaces;
using WelveLia.Services.Interfaces.Telemetry;
using System.Text.Json;

internal sealed class ProcessMiningTtvMetricsSource(
    IProcessMiningTelemetryProvider telemetryProvider,
    TelemetryDbContext telemetryDbContext) : IAnalyticMetricsSource, IScopedService
{
    public string Name => "process_mining_ttv_metrics";

    public string Extension => ".json";

    public async ValueTask LoadMetrics(Stream destination, CancellationToken cancelToken)
    {
        var projects = await telemetryProvider.GetProjectsTtvAsync(cancelToken);

        var projectIds = projects.Select(project => project.ProjectId).ToArray();
        // Loads every milestone for the listed projects, keyed by project and milestone type. The
        // cast to DateTime? makes a missing lookup yield null instead of DateTime.MinValue. A
        // duplicate (EntityId, MilestoneType) pair makes ToDictionaryAsync throw.
        var milestones = await telemetryDbContext.TtvMilestones
            .AsNoTracking()
            .Where(x => projectIds.Contains(x.EntityId))
            .ToDictionaryAsync(
                milestone => (milestone.EntityId, milestone.MilestoneType),
                milestone => (DateTime?)milestone.OccurredAt,
                cancelToken);

        var items = projects
            .Select(project => new
            {
                project.ProjectId,
                project.CreatedAt,
                project.FirstAiHypothesesGeneratedAt,
                ReferenceModelAttachedAt = milestones.GetValueOrDefault((project.ProjectId, TtvMilestoneType.ReferenceModelAttached)),
                FirstStudioDiagramCreatedAt = milestones.GetValueOrDefault((project.ProjectId, TtvMilestoneType.StudioDiagramCreated)),
            })
            .ToArray();

        await JsonSerializer.SerializeAsync(destination, items, SerializerOptions, cancelToken);
    }

    /// <summary>
    /// No ignore condition is set, so null values are written. A project with no milestone
    /// therefore shows, for example, reference_model_attached_at: null.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower
    };
}

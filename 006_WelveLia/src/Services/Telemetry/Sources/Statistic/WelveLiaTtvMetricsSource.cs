/*
 * Builds a JSON time-to-value report over process maps: every map with its published versions in
 * version-number order, plus the time of its regulation export milestone. Map data comes from one
 * database context and milestones from the telemetry context. The two are joined in memory by map
 * id, and the result is serialized to the destination with indented snake_case property names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using WelveLia.Common.Interfaces;
using WelveLia.Domain.Core.Telemetry.Entities;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Services.Interfaces.Telemetry;
using WelveLia.Services.Telemetry.Sources.Statistic.Schema;

namespace WelveLia.Services.Telemetry.Sources.Statistic;

internal sealed class WelveLiaTtvMetricsSource(
    PSDatabaseContext dbContext,
    TelemetryDbContext telemetryDbContext) : IAnalyticMetricsSource, IScopedService
{
    private readonly PSDatabaseContext _dbContext = dbContext;
    private readonly TelemetryDbContext _telemetryDbContext = telemetryDbContext;
    /// <summary>
    /// Snake-case naming turns a property such as MapId into map_id in the output.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.SnakeCaseLower
    };

    public string Name => "welvelia_ttv_metrics";
    public string Extension => ".json";

    public async ValueTask LoadMetrics(Stream destination, CancellationToken cancelToken)
    {
        var maps = await _dbContext.Maps.AsNoTracking()
            .Select(map => new ProcessMapTtvMetrics
            {
                MapId = map.Id,
                Versions = _dbContext.PublishedVersions.Where(v => v.MapId == map.Id)
                    .OrderBy(v => v.PublishedVersionNumber)
                    .Select(v => new ProcessMapVersionTtvMetrics
                    {
                        VersionNumber = v.PublishedVersionNumber,
                        CreatedAt = v.Timestamp,
                        CreatedInApproval = v.IsApproved,
                        ApprovedAt = v.PublishedAt
                    }).ToArray()
            }).ToArrayAsync(cancelToken);
        // The ids of the loaded maps limit the milestone query to regulation-export milestones of
        // those maps only.
        var mapIds = maps.Select(map => map.MapId).ToArray();

        // The dictionary is keyed by entity id, so each map finds its export time directly. The
        // nullable cast makes a missing key come back as null rather than a default date.
        var regulationExports = await _telemetryDbContext.TtvMilestones
            .AsNoTracking()
            .Where(x => x.MilestoneType == TtvMilestoneType.RegulationExported && mapIds.Contains(x.EntityId))
            .OrderBy(x => x.OccurredAt)
            .ToDictionaryAsync(milestone => milestone.EntityId, milestone => (DateTime?)milestone.OccurredAt, cancellationToken: cancelToken);

        // This makes one record copy per map with the export date filled in. It is evaluated
        // lazily, so the copies are made while the serializer enumerates them.
        var mapsWithExportDates = maps
            .Select(map => map with
            {
                FirstRegulationExportedAt = regulationExports.GetValueOrDefault(map.MapId)
            });

        await System.Text.Json.JsonSerializer.SerializeAsync(
            destination,
            mapsWithExportDates,
            SerializerOptions,
            cancellationToken: cancelToken);
    }
}

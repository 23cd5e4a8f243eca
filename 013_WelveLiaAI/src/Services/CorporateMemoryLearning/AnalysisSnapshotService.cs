/*
 * Records one analysis snapshot per discovery run from values the mining stage left in the shared
 * DiscoveryContext, saves it, then asks the calibration service to recalculate thresholds for the
 * same process name. Context entries that come back null leave the matching snapshot fields null
 * instead of failing, and the activity-name hash is computed only when the directly-follows graph
 * is present.
 */
using WelveLia.AI.Models.CorporateMemoryLearning;
using WelveLia.AI.Persistence;
using WelveLia.AI.Services.Discovery;
using System.Security.Cryptography;
using System.Text;

namespace WelveLia.AI.Services.CorporateMemoryLearning;

public sealed class AnalysisSnapshotService : IAnalysisSnapshotService
{
    private readonly AiDbContext _dbContext;
    private readonly IThresholdCalibrationService _calibrationService;

    public AnalysisSnapshotService(AiDbContext dbContext, IThresholdCalibrationService calibrationService)
    {
        _dbContext = dbContext;
        _calibrationService = calibrationService;
    }

    public async Task CreateFromContextAsync(DiscoveryContext context, CancellationToken cancellationToken = default)
    {
        var dfg = context.Get<Mining.Models.DirectlyFollowsGraph>("mining.dfg");
        var variants = context.Get<IReadOnlyList<Mining.Models.ProcessVariant>>("mining.variants");
        var performance = context.Get<Mining.Models.PerformanceAnalysisResult>("mining.performanceAnalysis");

        // The snapshot period runs from the context's creation time to the current UTC time, and a
        // missing process name falls back to "unknown", so all such runs are grouped under that
        // single name for recalibration.
        var snapshot = new AnalysisSnapshot
        {
            ProcessName = context.ProcessName ?? "unknown",
            DataPeriodFrom = context.CreatedAt,
            DataPeriodTo = DateTime.UtcNow,
            TotalCases = dfg?.Nodes.Any() == true ? dfg.Nodes.Max(node => node.Frequency) : null,
            TotalVariants = variants?.Count,
            // the metrics that ThresholdCalibrationService calibrates: conformance (token replay) and the case durations
            ConformanceFitness = context.Has("mining.fitness") ? context.GetValueOrDefault<double>("mining.fitness") : null,
            MedianCycleTime = performance?.CaseDurations.Median,
            P95CycleTime = performance?.CaseDurations.P95,
            PigGraphVersionId = context.Has("pig.processMapId")
                ? context.GetValueOrDefault<Guid>("pig.processMapId")
                : null,
            DataSourceType = context.DataSourceType
        };

        if (dfg is not null)
        {
            // Names are sorted before they are joined with "|", so the same activities in any
            // order give the same hash; for example, nodes B and A both become "A|B".
            var activityNames = string.Join("|", dfg.Nodes
                .Select(node => node.ActivityName).OrderBy(name => name));

            // Convert.ToHexString returns uppercase hex, so the stored hash is always 64 uppercase
            // characters.
            snapshot.ActivitySetHash = Convert.ToHexString(
                SHA256.HashData(Encoding.UTF8.GetBytes(activityNames)));
        }

        // The snapshot is saved before recalibration so that it is already in the database when
        // recalibration for this process name starts.
        _dbContext.AnalysisSnapshots.Add(snapshot);
        await _dbContext.SaveChangesAsync(cancellationToken);

        // обновить пороги — самообучение после каждого цикла
        await _calibrationService.RecalibrateAsync(snapshot.ProcessName, cancellationToken);
    }
}

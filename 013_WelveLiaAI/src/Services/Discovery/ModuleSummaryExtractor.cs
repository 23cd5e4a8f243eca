/*
 * Builds a small summary object for one pipeline module from the values that module left in the
 * shared DiscoveryContext under string keys such as "mining.traces". The caller stores the result
 * in results JSON. The switch maps the module name to an extractor, and each extractor reduces
 * lists and reports to counts, flags or scores rounded to four places. When the main value is
 * absent, most extractors return an empty object, while the insight, implementation and root-cause
 * extractors return a zero count. The conformance entry's modelQuality property is what
 * ModelQualityReader later looks for inside each module's summary object.
 */
using WelveLia.Mining.Algorithms;
using WelveLia.Mining.Models;

namespace WelveLia.AI.Services.Discovery;

/// <summary>
/// Maps a discovery module name to the key-output summary persisted into results JSON.
/// Keys are camelCase.
/// Unknown modules yield an empty summary.
/// </summary>
public static class ModuleSummaryExtractor
{
    /// <summary>
    /// The name strings must match each module's Name exactly, as with "AnomalyDetection"; any
    /// other name falls through to an empty object. Checking Has before reading makes a missing
    /// score serialize as null instead of a default number, and Math.Round turns 0.123456 into
    /// 0.1235.
    /// </summary>
    public static object ExtractSummary(string moduleName, DiscoveryContext context) => moduleName switch
    {
        "ProcessMining" => ExtractMining(context),
        "ResourceMining" => ExtractResource(context),
        "PerformanceMining" => ExtractPerformance(context),
        "EntityResolution" => ExtractEntityResolution(context),
        "DriftDetection" => ExtractDrift(context),
        "AnomalyDetection" => ExtractAnomalies(context),
        "InsightGeneration" => ExtractInsights(context),
        "Implementation" => ExtractImplementation(context),
        "NoiseFiltering" => new
        {
            noiseEstimate = context.Has("mining.noiseEstimate")
                ? Math.Round(context.GetValueOrDefault<double>("mining.noiseEstimate"), 4)
                : (double?)null,
            variantsCount = context.Get<LogStatistics>("mining.logStatistics")?.VariantsCount,
        },
        "ConformanceChecking" => new
        {
            fitness = context.Has("mining.fitness") ? Math.Round(context.GetValueOrDefault<double>("mining.fitness"), 4) : (double?)null,
            method = context.Get<string>("conformance.method"),
            modelQuality = context.Get<WelveLia.AI.Models.Discovery.DiscoveredModelQuality>("conformance.modelQuality"),
            deviationsCount = context.Get<IReadOnlyList<ConformanceDeviation>>("conformance.deviations")?.Count ?? 0,
        },
        "RootCauseAnalysis" => ExtractRca(context),
        _ => new { },
    };

    /// <summary>
    /// Needs "mining.traces", so without traces the summary stays empty even when a process tree
    /// exists.
    /// </summary>
    private static object ExtractMining(DiscoveryContext context)
    {
        IReadOnlyList<EventTrace>? traces = context.Get<IReadOnlyList<EventTrace>>("mining.traces");
        if (traces is null)
        {
            return new { };
        }

        int tracesCount = traces.Count;
        // Counts events over all traces: two traces holding 3 and 5 events give 8.
        int eventsCount = traces.Sum(trace => trace.Events.Count);
        // The enum is stored as its name text so the JSON holds a readable label.
        string algorithm = context.GetValueOrDefault<AI.Models.Discovery.DiscoveryAlgorithm>("mining.algorithm").ToString();
        ProcessTree? processTree = context.Get<ProcessTree>("mining.processTree");
        // Regions are only searched when a tree was produced; otherwise an empty array keeps the
        // property a list rather than null.
        IReadOnlyList<UnstructuredRegion> unstructuredRegions = processTree is null
            ? Array.Empty<UnstructuredRegion>()
            : ProcessTreeDiagnostics.FindUnstructuredRegions(processTree);
        return new
        {
            tracesCount,
            eventsCount,
            algorithm,
            unstructuredRegions,
        };
    }

    /// <summary>
    /// Reports how many distinct resources, handovers and resource identities the resource analysis
    /// found.
    /// </summary>
    private static object ExtractResource(DiscoveryContext context)
    {
        ResourceAnalysisResult? result = context.Get<ResourceAnalysisResult>("mining.resourceAnalysis");
        if (result is null)
        {
            return new { };
        }

        return new
        {
            resourcesCount = result.UniqueResources.Count,
            handoversCount = result.Handovers.Count,
            identitiesCount = result.ResourceIdentities.Count,
        };
    }

    /// <summary>
    /// Reports only sizes: the number of activities with performance data and the number of
    /// throughput points.
    /// </summary>
    private static object ExtractPerformance(DiscoveryContext context)
    {
        PerformanceAnalysisResult? result = context.Get<PerformanceAnalysisResult>("mining.performanceAnalysis");
        if (result is null)
        {
            return new { };
        }

        return new
        {
            activitiesAnalyzed = result.ActivityPerformances.Count,
            throughputPoints = result.ThroughputSeries.Count,
        };
    }

    private static object ExtractEntityResolution(DiscoveryContext context)
    {
        IReadOnlyList<EntityMatch>? matches = context.Get<IReadOnlyList<EntityMatch>>("entity.matches");
        if (matches is null)
        {
            return new { };
        }

        return new { matchesCount = matches.Count };
    }

    /// <summary>
    /// Copies the two drift scores unrounded, plus whether this run was treated as the baseline.
    /// </summary>
    private static object ExtractDrift(DiscoveryContext context)
    {
        var report = context.Get<AI.Services.Discovery.Models.DriftReport>("drift.report");
        if (report is null)
        {
            return new { };
        }

        return new
        {
            structuralDriftScore = report.StructuralDriftScore,
            performanceDriftScore = report.PerformanceDriftScore,
            isBaseline = report.IsBaseline,
        };
    }

    /// <summary>
    /// Matches the exact string "High", the same severity text AnomalyDetectionModule assigns, so a
    /// case difference would not be counted.
    /// </summary>
    private static object ExtractAnomalies(DiscoveryContext context)
    {
        var anomalies = context.Get<IReadOnlyList<AI.Models.Graph.PigAnomaly>>("anomaly.results");
        if (anomalies is null)
        {
            return new { };
        }

        return new
        {
            anomaliesCount = anomalies.Count,
            highSeverityCount = anomalies.Count(anomaly => anomaly.Severity == "High"),
        };
    }

    /// <summary>
    /// Unlike the extractors above, a missing list still yields an object, with insightsCount set
    /// to 0.
    /// </summary>
    private static object ExtractInsights(DiscoveryContext context)
    {
        IReadOnlyList<AI.Models.Graph.PigInsight>? insights = context.Get<IReadOnlyList<AI.Models.Graph.PigInsight>>("insight.results");
        return new
        {
            insightsCount = insights?.Count ?? 0,
        };
    }

    private static object ExtractImplementation(DiscoveryContext context)
    {
        IReadOnlyList<AI.Models.Graph.PigActionRequest>? actions = context.Get<IReadOnlyList<AI.Models.Graph.PigActionRequest>>("action.requests");
        return new
        {
            actionsCount = actions?.Count ?? 0,
        };
    }

    /// <summary>
    /// topCategory is the category with the most causes: categories [A, B, B] give B. For tied
    /// counts, the stable ordering keeps the first group encountered. A missing or empty list gives
    /// a null topCategory.
    /// </summary>
    private static object ExtractRca(DiscoveryContext context)
    {
        IReadOnlyList<AI.Models.Discovery.RootCause>? causes = context.Get<IReadOnlyList<AI.Models.Discovery.RootCause>>("rca.rootCauses");
        return new
        {
            rootCausesCount = causes?.Count ?? 0,
            topCategory = causes?.GroupBy(cause => cause.Category).OrderByDescending(group => group.Count()).FirstOrDefault()?.Key,
        };
    }
}

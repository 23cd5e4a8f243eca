/*
 * String constants that name the signals exchanged between discovery modules, in the form used by
 * the ReactsTo and Produces lists on IDiscoveryModule. Each value is spelled the same as its
 * constant's name, so the constant and the literal string refer to the same signal.
 */
namespace WelveLia.AI.Services.Discovery;

/// <summary>Signal type names published between discovery modules. Free-standing so other libs
/// can connect by name without a direct dependency.</summary>
public static class SignalTypes
{
    /// <summary>
    /// IDiscoveryLauncher requires every launch that opens a DiscoveryRun and publishes this signal
    /// to go through it, rather than through a raw insert.
    /// </summary>
    public const string EventLogUploaded = "EventLogUploaded";
    public const string MapUpdated = "MapUpdated";
    public const string MiningCompleted = "MiningCompleted";
    public const string EntitiesResolved = "EntitiesResolved";
    public const string GraphUpdated = "GraphUpdated";
    public const string DriftsDetected = "DriftsDetected";
    public const string AnomaliesFound = "AnomaliesFound";
    public const string DirectivesEvaluated = "DirectivesEvaluated";
    public const string InsightsGenerated = "InsightsGenerated";
    public const string PeopleInsightsGenerated = "PeopleInsightsGenerated";
    public const string ActionsDispatched = "ActionsDispatched";

    public const string OperatorExtractionCompleted = "OperatorExtractionCompleted";

    public const string EventLogPrepared = "EventLogPrepared";
    public const string ConformanceCompleted = "ConformanceCompleted";

    public const string OcelMaterialized = "OcelMaterialized";
    public const string OcpmDiscoveryCompleted = "OcpmDiscoveryCompleted";

    public const string ComparisonMonitored = "ComparisonMonitored";
}

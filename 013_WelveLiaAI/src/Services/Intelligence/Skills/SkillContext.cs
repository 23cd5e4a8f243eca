namespace WelveLia.AI.Services.Intelligence.Skills;

/// <summary>
/// Availability signals passed by the host (HttpAgentService / intelligence loop driver)
/// to ISkillProvider.GetAvailableSkills() to drive context-aware tool filtering.
///
/// All flags default to false so a missing context never blocks any skill.
/// </summary>
public sealed record SkillContext
{
    /// <summary>True if the active namespace has at least one configured classifier level.</summary>
    public bool HasConfiguredLevels { get; init; }

    /// <summary>True if the event log file reference is set.</summary>
    public bool HasEventLog { get; init; }

    /// <summary>True if there is an active completed and applied discovery context.</summary>
    public bool HasActiveDiscovery { get; init; }

    /// <summary>True if N3 mining results (Process Intelligence) are available.</summary>
    public bool HasAnalysisResults { get; init; }

    /// <summary>True if multiple discovery runs are available for trend comparison.</summary>
    public bool HasMultipleRuns { get; init; }

    /// <summary>True if the selected operator has an active database connection.</summary>
    public bool HasOperatorConnection { get; init; }

    /// <summary>True if the selected operator is attached to a business map.</summary>
    public bool HasAttachedMap { get; init; }

    /// <summary>Active discovery context ID, if any.</summary>
    public Guid? ActiveDiscoveryContextId { get; init; }

    /// <summary>Active business process ID (connection scope), if any.</summary>
    public Guid? ActiveBusinessProcessId { get; init; }

    /// <summary>True if analytics object types are defined for the active connection.</summary>
    public bool HasObjectTypeDefinitions { get; init; }

    /// <summary>True when 2+ data sources are in the active namespace (cross-system analysis makes sense mid-conversation).</summary>
    public bool HasMultipleSources { get; init; }

    /// <summary>True if federated object discovery has run and found at least one object bridged across source systems.</summary>
    public bool HasFederatedObjectMatches { get; init; }

    /// <summary>Number of DISTINCT source systems currently registered in the collection source catalog for this namespace.</summary>
    public int DistinctSourceSystemCount { get; init; }

    /// <summary>Number of ingestion jobs the active namespace has running or completed against any source.</summary>
    public int IngestionJobCount { get; init; }
}

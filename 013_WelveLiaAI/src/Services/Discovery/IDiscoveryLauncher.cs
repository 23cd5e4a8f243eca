using WelveLia.AI.Models.Discovery;

namespace WelveLia.AI.Services.Discovery;

/// <summary>Anything that opens an admin <c>DiscoveryRun</c> row and publishes <see cref="SignalTypes.EventLogUploaded"/>
/// must go through this — never a raw insert — so steps 1-6 always run.</summary>
public interface IDiscoveryLauncher
{
    /// <summary>
    /// mapId is optional. A null triggeredByUserId means no user started the run.
    /// </summary>
    Task<DiscoveryContext> StartDiscoveryAsync(
        Guid businessProcessId,
        Guid? triggeredByUserId,
        DiscoveryTriggerSource triggerSource,
        Guid? mapId = null,
        CancellationToken ct = default);

    /// <summary>
    /// For runs fed by an ingestion job. Takes the process name explicitly instead of an optional
    /// map id.
    /// </summary>
    Task<DiscoveryContext> StartDiscoveryFromIngestionAsync(
        Guid ingestionJobId,
        Guid businessProcessId,
        Guid? triggeredByUserId,
        DiscoveryTriggerSource triggerSource,
        string processName,
        CancellationToken ct = default);
}

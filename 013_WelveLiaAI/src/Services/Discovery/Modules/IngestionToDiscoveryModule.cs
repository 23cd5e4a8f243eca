/*
 * Turns the events of one ingestion job into event traces for mining, stores them under
 * "mining.traces" and emits EventLogUploaded. The job id comes from the context as a string. If
 * the job metadata marks the data as already materialized and an OCEL event store is injected,
 * traces are read from that store and "ocel.reuseMaterialized" is set. Otherwise they are built
 * from the job's staged ingestion events. A job that yields no traces ends with an exception
 * instead of a signal.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

using WelveLia.AI.Models.Discovery;
using WelveLia.AI.Persistence;
using WelveLia.AI.Services.Discovery;
using WelveLia.AI.Services.Graph;
using WelveLia.Mining.Models;
using WelveLia.AI.Services.Ingestion;

namespace WelveLia.AI.Services.Discovery.Modules;

/// <summary>
/// Загружает события задачи из БД и преобразует в трейсы для Discovery pipeline.
/// Реагирует на OperatorExtractionCompleted.
/// </summary>
public sealed class IngestionToDiscoveryModule(
    AiDbContext dbContext,
    ILogger<IngestionToDiscoveryModule> logger,
    IOcelEventStore? ocelStore = null) : IDiscoveryModule
{
    public string Name => "IngestionToDiscovery";
    public string Purpose => "Загрузить события задачи и преобразовать в трейсы для Discovery pipeline";

    public IReadOnlyList<string> ReactsTo => ["OperatorExtractionCompleted"];
    public IReadOnlyList<string> Produces => ["EventLogUploaded"];

    public async Task<IReadOnlyList<Signal>> ProcessAsync(
        Signal signal, DiscoveryContext context, CancellationToken cancellationToken)
    {
        // A missing job id throws here, and Guid.Parse below throws FormatException for a string
        // that is not a Guid.
        var jobIdString = context.Get<string>("ingestion.jobId")
                          ?? throw new InvalidOperationException("IngestionJobId не найден в контексте");

        var jobId = Guid.Parse(jobIdString);
        var metadata = context.Get<IngestionJobMetadata>("ingestion.jobMetadata");

        IReadOnlyList<Mining.Models.EventTrace> traces;

        // Both conditions are required: without metadata or without an injected store, the staging
        // path is used even for a materialized job.
        if ((metadata?.MaterializedByIngestion ?? false) && ocelStore is not null)
        {
            // At most 5,000,000 events are requested from the store for this business process and
            // job.
            traces = await ocelStore.GetTracesByIngestionJobAsync(
                context.BusinessProcessId, jobId, maxEvents: 5_000_000, cancellationToken);
            // This flag is set only on this path; the staging path never writes the key.
            context.Set("ocel.reuseMaterialized", true);
        }
        else
        {
            // The query is passed unexecuted to ProjectRows, whose rows BuildTraces then turns
            // into traces.
            var events = dbContext.IngestionEvents
                .Where(ingestionEvent => ingestionEvent.JobId == jobId);

            var rows = IngestionTraceFactory.ProjectRows(events);
            traces = IngestionTraceFactory.BuildTraces(rows);
        }

        // Throwing here means an empty job produces no EventLogUploaded signal and no
        // "mining.traces" entry.
        if (traces.Count == 0)
        {
            throw new InvalidOperationException($"Нет событий для ingestion job {jobId}");
        }

        context.Set("mining.traces", traces);

        var totalEvents = traces.Sum(trace => trace.Events.Count);
        logger.LogInformation(
            "IngestionToDiscovery: {TraceCount} трейсов, {EventCount} событий из job {JobId} ({Source})",
            traces.Count, totalEvents, jobId,
            metadata?.MaterializedByIngestion ?? false ? "стор" : "staging");

        return [Signal.Create("EventLogUploaded", context.Id)];
    }
}

using WelveLia.AI.Models.Ocel;
using WelveLia.AI.Services.Graph;

namespace WelveLia.AI.Services.Ingestion;

/// <summary>
/// Rebuilds a process's OCEL store from its own rows: reads events, event–object links, stored
/// objects and relations, clears the process and writes them back, then derives the objects of
/// every ingestion job from its links again (duplicates and stale derived rows go away).
/// </summary>
public sealed class OcelRebuildService(IOcelEventStore store) : IOcelRebuildService
{
    public async Task<OcelRebuildResult> RebuildAsync(Guid businessProcessId, CancellationToken cancellationToken = default)
    {
        var events = await store.GetAllEventsAsync(businessProcessId, int.MaxValue, cancellationToken);
        var links = await store.GetAllEventObjectsAsync(businessProcessId, int.MaxValue, cancellationToken);
        var relations = await store.GetAllObjectRelationsAsync(businessProcessId, int.MaxValue, cancellationToken);
        // Stored objects keep their attributes; ids come from links and both relation ends.
        var objects = new List<OcelObject>();
        foreach (var objectId in links.Select(link => link.ObjectId)
                     .Concat(relations.SelectMany(relation => new[] { relation.SourceId, relation.TargetId })).Distinct())
        {
            if (await store.GetObjectAsync(businessProcessId, objectId, cancellationToken) is { } stored)
                objects.Add(stored);
        }

        await store.DeleteByBusinessProcessAsync(businessProcessId, cancellationToken);
        await store.BulkInsertEventsAsync(events, cancellationToken);
        await store.BulkInsertEventObjectsAsync(links, cancellationToken);
        await store.UpsertObjectsAsync(objects, cancellationToken);
        await store.InsertObjectRelationsAsync(relations, cancellationToken);

        var jobIds = events.Select(ocelEvent => ocelEvent.IngestionJobId).OfType<Guid>().Distinct().ToList();
        var derived = 0;
        foreach (var jobId in jobIds)
            derived += await store.UpsertObjectsFromLinksAsync(businessProcessId, jobId, cancellationToken);

        return new OcelRebuildResult(jobIds.Count, events.Count, links.Count, Math.Max(objects.Count, derived), relations.Count);
    }
}

using System.Reflection;
using WelveLia.AI.Models.Ocel;
using WelveLia.AI.Services.Graph;
using WelveLia.AI.Services.Ingestion;
using Xunit;

namespace WelveLia.Tests.AI;

public class OcelRebuildServiceTests
{
    /// <summary>In-memory OCEL store: rows per table, only the calls the rebuild makes.</summary>
    public class MemoryStore : DispatchProxy
    {
        public List<OcelEvent> Events = [];
        public List<OcelEventObject> Links = [];
        public List<OcelObject> Objects = [];
        public List<OcelObjectRelation> Relations = [];
        public List<string> Calls = [];

        protected override object? Invoke(MethodInfo? method, object?[]? args)
        {
            Calls.Add(method!.Name);
            switch (method.Name)
            {
                case "GetAllEventsAsync": return Task.FromResult<IReadOnlyList<OcelEvent>>(Events.ToList());
                case "GetAllEventObjectsAsync": return Task.FromResult<IReadOnlyList<OcelEventObject>>(Links.ToList());
                case "GetAllObjectRelationsAsync": return Task.FromResult<IReadOnlyList<OcelObjectRelation>>(Relations.ToList());
                case "GetObjectAsync": return Task.FromResult(Objects.FirstOrDefault(o => o.ObjectId == (string)args![1]!));
                case "DeleteByBusinessProcessAsync": Events.Clear(); Links.Clear(); Objects.Clear(); Relations.Clear(); break;
                case "BulkInsertEventsAsync": Events.AddRange((IReadOnlyList<OcelEvent>)args![0]!); break;
                case "BulkInsertEventObjectsAsync": Links.AddRange((IReadOnlyList<OcelEventObject>)args![0]!); break;
                case "UpsertObjectsAsync": Objects.AddRange((IReadOnlyList<OcelObject>)args![0]!); break;
                case "InsertObjectRelationsAsync": Relations.AddRange((IReadOnlyList<OcelObjectRelation>)args![0]!); break;
                case "UpsertObjectsFromLinksAsync":
                    var job = (Guid)args![1]!;
                    return Task.FromResult(Links.Where(l => l.IngestionJobId == job).Select(l => l.ObjectId).Distinct().Count());
                default: throw new NotSupportedException(method.Name);
            }
            return Task.CompletedTask;
        }
    }

    [Fact]
    public async Task Rebuild_writes_the_process_rows_back_and_counts_jobs()
    {
        var bp = Guid.NewGuid();
        var job = Guid.NewGuid();
        var store = DispatchProxy.Create<IOcelEventStore, MemoryStore>();
        var memory = (MemoryStore)(object)store;
        var now = DateTime.UtcNow;
        OcelEvent Event(Guid id, Guid? jobId) => new(bp, id, now, "A", "csv", AttributionTier.Direct, null, [], now, jobId);
        Guid e1 = Guid.NewGuid(), e2 = Guid.NewGuid();
        memory.Events.AddRange([Event(e1, job), Event(e2, null)]);
        memory.Links.Add(new OcelEventObject(bp, e1, "c1", "Case", "", 1, 1, AttributionTier.Direct, job));
        memory.Objects.Add(new OcelObject(bp, "c1", "Case", new() { ["k"] = "v" }, now, now));
        memory.Relations.Add(new OcelObjectRelation(bp, "c1", "c2", "Case", "Case", "r", now, null, job));

        var result = await new OcelRebuildService(store).RebuildAsync(bp);

        Assert.Equal(new OcelRebuildResult(1, 2, 1, 1, 1), result);
        Assert.Equal([e1, e2], memory.Events.Select(e => e.EventId));
        Assert.Equal("v", Assert.Single(memory.Objects).Attributes["k"]);
        Assert.True(memory.Calls.IndexOf("DeleteByBusinessProcessAsync") < memory.Calls.IndexOf("BulkInsertEventsAsync"));
    }
}

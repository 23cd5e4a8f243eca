using WelveLia.Domain.ProcessModeling.Aggregates;
using WelveLia.Domain.ProcessModeling.Events;
using WelveLia.Domain.ProcessModeling.Events.Branchs;
using WelveLia.Domain.ProcessModeling.Events.Connectors;
using WelveLia.Domain.ProcessModeling.Events.Nodes;
using WelveLia.Domain.ProcessModeling.Interfaces;
using WelveLia.Shared.Constants;
using WelveLia.Shared.Enums;
using Xunit;

namespace WelveLia.Tests.Domain;

public class MapAggregateTests
{
    private static readonly Guid User = Guid.NewGuid();
    private static readonly string NodeType = Notations.GetElements(Notations.WORKFLOW).First();

    private static MapAggregate NewMap(Guid branchId) =>
        MapAggregate.Create(Guid.NewGuid(), branchId, "Map", Notations.WORKFLOW, userId: User);

    private static void AddNode(MapAggregate map, Guid id) => map.AddNode(id, 0, 0, 100, 100, NodeType);

    [Fact]
    public void New_events_are_numbered_in_turn_on_the_current_branch()
    {
        var branch = Guid.NewGuid();
        var map = NewMap(branch);
        var node = Guid.NewGuid();
        AddNode(map, node);

        var events = map.GetUncommittedEvents();
        Assert.Equal([1L, 2L], events.Select(e => e.Version));
        Assert.All(events, e => { Assert.Equal(branch, e.BranchId); Assert.Equal(User, e.UserId); Assert.Equal(map.Id, e.AggregateId); });
        Assert.Equal(2, map.Version);
        Assert.Equal(node, Assert.Single(map.Nodes).NodeId);
    }

    [Fact]
    public void Removing_a_node_removes_its_connectors_first()
    {
        var map = NewMap(Guid.NewGuid());
        Guid a = Guid.NewGuid(), b = Guid.NewGuid(), c = Guid.NewGuid();
        AddNode(map, a);
        AddNode(map, b);
        map.AddConnector(c, a, b, ConnectionType.Default, new ConnectorAnchor(1, 0.5), new ConnectorAnchor(0, 0.5));
        map.MarkEventsAsCommitted();

        map.RemoveNode(a);

        var events = map.GetUncommittedEvents().ToList();
        Assert.IsType<ConnectorRemovedFromMap>(events[0]);
        Assert.IsType<NodeRemovedFromMap>(events[1]);
        Assert.Empty(map.Connectors);
        Assert.Equal(b, Assert.Single(map.Nodes).NodeId);
    }

    [Fact]
    public void Commands_are_refused_without_an_acting_user_or_for_a_self_loop()
    {
        var map = NewMap(Guid.NewGuid());
        var node = Guid.NewGuid();
        AddNode(map, node);

        Assert.Throws<InvalidOperationException>(() => map.AddConnector(Guid.NewGuid(), node, node, ConnectionType.Default, new(0, 0), new(1, 1)));
        map.SetActingUser(null);
        Assert.Throws<InvalidOperationException>(() => AddNode(map, Guid.NewGuid()));
        Assert.Single(map.Nodes);
        Assert.Equal(2, map.Version);
    }

    [Fact]
    public void Replay_keeps_stored_versions_and_a_fork_changes_no_state()
    {
        var branch = Guid.NewGuid();
        var source = NewMap(branch);
        AddNode(source, Guid.NewGuid());
        var stored = source.GetUncommittedEvents().ToList();
        stored[1].Version = 7;
        var fork = new BranchForked(source.Id, Guid.NewGuid(), branch, 7, User) { Version = 8 };

        var replayed = new MapAggregate();
        foreach (var e in stored.Append<DomainEvent>(fork))
            ((IAggregateApplier)replayed).ApplyEvent(e);

        Assert.Equal(8, replayed.Version);
        Assert.Single(replayed.Nodes);
        Assert.Empty(replayed.GetUncommittedEvents());
    }

    [Fact]
    public void A_marker_added_to_a_new_node_before_saving_is_replayed_once()
    {
        var map = NewMap(Guid.NewGuid());
        var node = Guid.NewGuid();
        map.AddNode(node, 0, 0, 100, 100, NodeType, markers: []);
        map.AddMarkerToNode(node, NotationElementMarkerType.Loop);

        var replayed = new MapAggregate();
        foreach (var e in map.GetUncommittedEvents())
            ((IAggregateApplier)replayed).ApplyEvent(e);

        Assert.Equal([NotationElementMarkerType.Loop], Assert.Single(replayed.Nodes).Markers);
    }

    [Fact]
    public void Element_events_report_the_element_they_change()
    {
        var node = Guid.NewGuid();
        Assert.Equal(node, ((IElementEvent)new MapReferenced(node, Guid.NewGuid())).ElementId);
        Assert.Equal(node, ((IElementEvent)new MapUnreferenced(node)).ElementId);
    }
}

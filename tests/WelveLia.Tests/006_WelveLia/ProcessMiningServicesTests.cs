using Microsoft.Extensions.DependencyInjection;
using WelveLia.BusinessLayers.Mining;
using WelveLia.Mining.Abstractions;
using WelveLia.Mining.Models;
using WelveLia.Projections;
using Xunit;

namespace WelveLia.Tests.Server;

public class ProcessMiningServicesTests
{
    private static readonly DateTime T0 = new(2026, 3, 2, 9, 0, 0, DateTimeKind.Utc);

    private static EventTrace Trace(string caseId, params string[] activities) =>
        new(caseId, activities.Select((name, i) => new ActivityEvent(name, T0.AddHours(i))).ToList());

    private static readonly IReadOnlyList<EventTrace> Log =
    [
        Trace("c1", "A", "B", "C", "D"),
        Trace("c2", "A", "C", "B", "D"),
        Trace("c3", "A", "B", "C", "D"),
    ];

    private static ServiceProvider Services() => new ServiceCollection().AddProcessMining().BuildServiceProvider();

    [Fact]
    public void Registered_services_mine_check_and_lay_out_a_log()
    {
        using var sp = Services();
        var discovery = sp.GetRequiredService<IMiningDiscoveryService>();

        var net = discovery.DiscoverWithHeuristicMiner(Log);
        Assert.Equal(["A", "B", "C", "D"], net.Transitions.Where(t => !t.IsSilent).Select(t => t.ActivityName).Order());
        Assert.Equal(1.0, sp.GetRequiredService<IConformanceService>().CheckConformance(net, Log).FitnessScore, 6);

        var happy = sp.GetRequiredService<IVariantAnalysisService>().FindHappyPath(Log);
        Assert.Equal(["A", "B", "C", "D"], happy.ActivitySequence);

        var layout = sp.GetRequiredService<IStableLayoutService>().BuildModel(Log);
        Assert.True(layout.RankByActivity["A"] < layout.RankByActivity["D"]);
    }

    [Fact]
    public void Happy_path_of_an_empty_log_is_refused()
    {
        using var sp = Services();
        Assert.Throws<InvalidOperationException>(() => sp.GetRequiredService<IVariantAnalysisService>().FindHappyPath([]));
    }

    [Fact]
    public async Task Post_commit_collector_hands_out_each_action_once()
    {
        var collector = new PostCommitActionCollector();
        var ran = 0;
        collector.Enqueue(_ => { ran++; return Task.CompletedTask; });
        collector.Enqueue(_ => { ran += 10; return Task.CompletedTask; });

        foreach (var action in collector.DrainAll()) await action(CancellationToken.None);

        Assert.Equal(11, ran);
        Assert.Empty(collector.DrainAll());
    }
}

using WelveLia.Mining.Algorithms;
using WelveLia.Mining.Models;
using Xunit;

namespace WelveLia.Tests.Mining;

public class MiningTests
{
    private static readonly DateTime T0 = new(2026, 3, 2, 9, 0, 0, DateTimeKind.Utc);

    // Each step one hour after the previous one.
    private static EventTrace Trace(string caseId, int startDay, params string[] activities) =>
        new(caseId, activities.Select((name, i) => new ActivityEvent(name, T0.AddDays(startDay).AddHours(i))).ToList());

    // B and C in either order between A and D.
    private static readonly IReadOnlyList<EventTrace> Log =
    [
        Trace("c1", 0, "A", "B", "C", "D"),
        Trace("c2", 1, "A", "C", "B", "D"),
        Trace("c3", 2, "A", "B", "C", "D"),
    ];

    [Fact]
    public void Dfg_and_variants_count_what_the_log_holds()
    {
        var dfg = new DfgBuilder().Build(Log);
        Assert.Equal(3, dfg.Nodes.Single(n => n.ActivityName == "A").Frequency);
        Assert.Equal(2, dfg.Edges.Single(e => e.Source == "A" && e.Target == "B").Frequency);
        Assert.Equal(3, dfg.Edges.Single(e => e.Source == DirectlyFollowsGraph.StartActivityName && e.Target == "A").Frequency);

        var variants = new VariantExtractor().Extract(Log);
        Assert.Equal(2, variants.Count);
        Assert.Equal(["A", "B", "C", "D"], variants[0].ActivitySequence);
        Assert.Equal(2, variants[0].CaseCount);
    }

    [Fact]
    public void Inductive_miner_finds_the_parallel_pair_and_converts_to_petri_net_and_bpmn()
    {
        var tree = new InductiveMiner().Discover(DirectlyFollowsAggregates.FromDfg(new DfgBuilder().Build(Log))).Tree;
        Assert.Equal("→(A, ∧(B, C), D)", tree.ToString());

        var net = new ProcessTreeToPetriNet().Convert(tree);
        Assert.Equal(["A", "B", "C", "D"], net.Transitions.Where(t => !t.IsSilent).Select(t => t.ActivityName).Order());

        var bpmn = new ProcessTreeToBpmn().Convert(tree);
        Assert.Equal(2, bpmn.Nodes.Count(n => n.Type == BpmnNodeType.ParallelGateway));
        Assert.Single(bpmn.Nodes, n => n.Type == BpmnNodeType.StartEvent);
    }

    [Fact]
    public void Token_replay_fits_the_mined_model_and_flags_a_skipped_step()
    {
        var net = new ProcessTreeToPetriNet().Convert(
            new InductiveMiner().Discover(DirectlyFollowsAggregates.FromDfg(new DfgBuilder().Build(Log))).Tree);
        var checker = new TokenReplayChecker();

        var fit = checker.Check(net, Log);
        Assert.Equal(1.0, fit.FitnessScore, 6);
        Assert.Equal(3, fit.ConformingTraces);

        var skipped = checker.Check(net, [Trace("bad", 0, "A", "B", "D")]);
        Assert.Equal(0, skipped.ConformingTraces);
        Assert.True(skipped.FitnessScore < 1.0);
        Assert.Contains(skipped.Deviations, d => d.CaseId == "bad");
    }

    [Fact]
    public void Alignment_reports_a_model_move_for_the_missing_activity()
    {
        var net = new ProcessTreeToPetriNet().Convert(
            new InductiveMiner().Discover(DirectlyFollowsAggregates.FromDfg(new DfgBuilder().Build(Log))).Tree);
        var result = new AlignmentChecker().Check(net, [Trace("bad", 0, "A", "B", "D")]);

        var move = Assert.Single(result.Alignments[0].Moves, m => m.Type != AlignmentMoveType.Sync);
        Assert.Equal(AlignmentMoveType.ModelMove, move.Type);
        Assert.Equal("C", move.ModelActivity);
        Assert.Contains(result.Deviations, d => d.DeviationType == "missing" && d.ExpectedActivity == "C");
    }

    [Fact]
    public void Performance_analysis_measures_case_durations_and_sojourns()
    {
        var result = PerformanceAnalyzer.Analyze(Log, PeriodGranularity.Day);
        Assert.Equal(3, result.CaseDurations.TotalCases);
        Assert.Equal(TimeSpan.FromHours(3), result.CaseDurations.Avg);
        Assert.Equal(TimeSpan.FromHours(1), result.ActivityPerformances.Single(a => a.Activity == "A").AvgSojournTime);
        Assert.Equal(3, result.ThroughputSeries.Sum(entry => entry.CompletedCases));
    }

    [Fact]
    public void What_if_applies_the_stronger_of_two_speed_ups_of_one_activity()
    {
        var result = WhatIfSimulator.Simulate(Log, new WelveLia.Mining.Models.WhatIf.WhatIfScenario(
            [new("speed-up", "A", 0.5), new("speed-up", "A", 0.2)]), null);
        Assert.Equal(2.4, result.SavedHours, 6);
    }

    [Fact]
    public void Dfg_diff_marks_shared_edges_changed_and_new_ones_added()
    {
        var builder = new DfgBuilder();
        var diff = new DfgDiffBuilder().Build(builder.Build(Log.Take(1).ToList()), builder.Build(Log));
        var ab = diff.Edges.Single(e => e.Source == "A" && e.Target == "B");
        Assert.Equal(DfgDiffStatus.Changed, ab.Status);
        Assert.Equal(100, ab.FrequencyDeltaPercent);
        Assert.Equal(DfgDiffStatus.Added, diff.Edges.Single(e => e.Source == "A" && e.Target == "C").Status);
    }

    [Fact]
    public void Cycle_detector_tells_self_loops_from_repeated_pairs()
    {
        var dfg = new DfgBuilder().Build([Trace("r", 0, "A", "B", "A", "B", "B", "C")]);
        var cycles = CycleDetector.Detect(dfg);
        Assert.Contains(cycles, c => c.Kind == CycleKind.SelfLoop && c.NodeIds.SequenceEqual(["B"]));
        Assert.Contains(cycles, c => c.Kind == CycleKind.ShortLoop && c.NodeIds.Count == 2);
    }

    [Fact]
    public void Heuristic_miner_turns_the_dependencies_into_a_petri_net()
    {
        var net = new HeuristicMiner().Discover(HeuristicMinerInput.FromDfg(new DfgBuilder().Build(Log)));
        Assert.Equal(["A", "B", "C", "D"], net.Transitions.Where(t => !t.IsSilent).Select(t => t.ActivityName).Order());
        Assert.Equal(1.0, new TokenReplayChecker().Check(net, Log).FitnessScore, 6);
    }
}

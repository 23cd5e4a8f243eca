using WelveLia.Services.TaskMining;
using Xunit;

namespace WelveLia.Tests.Server;

public class OptimizationActivityEvidenceTests
{
    // Occurrences under 80% active coverage are skipped, and fewer than five usable ones give no summary.
    [Fact]
    public void Build_SkipsLowCoverage_NeedsFiveOccurrences()
    {
        var start = new DateTime(2026, 3, 2, 9, 0, 0, DateTimeKind.Utc);
        var windows = Enumerable.Range(1, 6).Select(id => new OptimizationActivityWindow(id, 7, start.AddHours(id), start.AddHours(id).AddSeconds(10))).ToArray();
        var rows = windows.SelectMany(w => w.Id == 6
                ? new[] { new OptimizationActivitySlice { OccurrenceId = 6, Start = w.Start, End = w.Start.AddSeconds(5), IsActive = true, App = "A" } }
                : [new OptimizationActivitySlice { OccurrenceId = w.Id, Start = w.Start, End = w.Start.AddSeconds(5), IsActive = true, App = "A" },
                   new OptimizationActivitySlice { OccurrenceId = w.Id, Start = w.Start.AddSeconds(5), End = w.End, IsActive = true, App = "B" }])
            .ToLookup(row => row.OccurrenceId);

        var activity = OptimizationActivityEvidenceBuilder.Build(new OptimizationActivityRequest(1, "D", 9, windows), rows);

        Assert.NotNull(activity);
        Assert.Equal((6, 5), (activity.MatchedOccurrences, activity.AnalyzedOccurrences));
        Assert.Equal([new OptimizationActivityTransition("A", "B", 5)], activity.Transitions);
        Assert.Null(OptimizationActivityEvidenceBuilder.Build(new OptimizationActivityRequest(1, "D", 9, windows[1..]), rows));
    }
}

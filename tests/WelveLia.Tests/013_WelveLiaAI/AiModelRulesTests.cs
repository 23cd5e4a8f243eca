using WelveLia.AI.Models.CorporateMemoryLearning;
using WelveLia.AI.Models.Discovery;
using WelveLia.AI.Persistence.Entities;
using Xunit;

namespace WelveLia.Tests.AI;

public class AiModelRulesTests
{
    [Fact]
    public void DismissReasonsBecomeFeedback()
    {
        Assert.Equal(FeedbackType.Incorrect, DismissReasonMapping.ToFeedbackType(DismissReason.FalsePositive));
        Assert.Equal(FeedbackType.NotRelevant, DismissReasonMapping.ToFeedbackType(DismissReason.OutOfScope));
        Assert.Throws<ArgumentOutOfRangeException>(() => DismissReasonMapping.ToFeedbackType((DismissReason)99));
    }

    [Fact]
    public void OnlyPushedAndUploadedJobsAreMaterializedByIngestion()
    {
        var chat = new IngestionJobMetadata(Guid.NewGuid(), null, "log.csv", IngestionSource.ChatUpload);
        Assert.False(chat.MaterializedByIngestion);
        Assert.Equal("chat:attachment", chat.ToDataSourceType());
        var upload = chat with { Source = IngestionSource.ManualUpload };
        Assert.True(upload.MaterializedByIngestion);
        Assert.Equal("manual:file", upload.ToDataSourceType());
        Assert.Equal("unknown", (chat with { Source = IngestionSource.PostgresPull }).ToDataSourceType());
    }
}

public class MapContextSummaryTests
{
    [Fact]
    public void SummaryCountsTypesAndPicksDataElements()
    {
        var map = new WelveLia.AI.Models.ProcessMapData
        {
            MapId = Guid.NewGuid(),
            MapName = "Orders",
            Elements =
            [
                new() { Id = "1", Name = "Check", Type = "process" },
                new() { Id = "2", Name = "Pay", Type = "process" },
                new() { Id = "3", Name = "CRM", Type = "DataStorage" },
            ],
            Connectors = [new() { Id = "c", SourceElementId = "1", TargetElementId = "2" }],
        };
        var summary = WelveLia.AI.Models.Intelligence.MapContextSummary.BuildFrom(map);
        Assert.Equal(3, summary.TotalElements);
        Assert.Equal(1, summary.TotalConnectors);
        Assert.Equal(2, summary.ElementCountsByType["process"]);
        Assert.Equal("CRM", Assert.Single(summary.DataElements).Name);
    }
}

namespace WelveLia.Domain.Core.Hangfire;

public class HangfireJobsDetails
{
    public string Id { get; set; }
    public DateTime? CreatedAt { get; set; }
    public string FullName { get; set; }
    public IEnumerable<HangfireJobHistory> History { get; set; }
    /// <summary>Run time plus latency in ms; set for succeeded jobs only.</summary>
    public long? TotalDuration { get; set; }
}

public class HangfireJobHistory
{
    public HangfireJobState State { get; set; }
    public DateTime CreatedAt { get; set; }
    public IEnumerable<KeyValuePair<string, string>> Items { get; set; }
}

public class HangfirRecurringJobDetails
{
    public string FullName { get; set; }
    public string Cron { get; set; }
    public DateTime? NextExecution { get; set; }
    public DateTime? LastExecution { get; set; }
    public HangfireJobState? LastJobState { get; set; }
}

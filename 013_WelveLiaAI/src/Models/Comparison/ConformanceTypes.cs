/*
 * Defines the string vocabularies for comparison schedule intervals, baseline modes, rule
 * severities and notification targets, each with an All set for membership checks. It also defines
 * a record that carries a conformance status, the stage that failed if there is one, and notes.
 */
namespace WelveLia.AI.Models.Comparison;

public sealed record ConformanceDiagnostics(
    ConformanceStatus Status,
    ConformanceStage? FailedStage,
    IReadOnlyList<string> Notes);

public static class ComparisonScheduleInterval
{
    public const string Hourly = "hourly";
    public const string Daily = "daily";
    public const string Weekly = "weekly";
    /// <summary>
    /// All uses the default string comparer, so membership checks are case-sensitive: "daily" is in
    /// the set but "Daily" is not. The interval values are lowercase, while the other vocabularies
    /// in this file are capitalized.
    /// </summary>
    public static readonly IReadOnlySet<string> All =
        new HashSet<string> { Hourly, Daily, Weekly };
}

public static class ComparisonBaselineMode
{
    public const string Rolling = "Rolling";
    public const string Pinned = "Pinned";
    public static readonly IReadOnlySet<string> All =
        new HashSet<string> { Rolling, Pinned };
}

public static class ComparisonRuleSeverity
{
    public const string Info = "Info";
    public const string Warning = "Warning";
    public const string Critical = "Critical";
    public static readonly IReadOnlySet<string> All =
        new HashSet<string> { Info, Warning, Critical };
}

public static class ComparisonRuleNotify
{
    public const string None = "None";
    public const string Chat = "Chat";
    public const string Channel = "Channel";
    public const string Both = "Both";
    public static readonly IReadOnlySet<string> All =
        new HashSet<string> { None, Chat, Channel, Both };
}

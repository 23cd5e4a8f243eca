namespace WelveLia.AI.Persistence.Entities;

/// An in-product regression-rule alert.
public class ComparisonRuleAlert
{
    public Guid Id { get; set; }
    public Guid ComparisonRuleId { get; set; }
    public Guid BusinessProcessId { get; set; }
    /// One of NotificationSeverity (default Warning). Filtering and sorting key.
    public string Severity { get; set; } = "Warning";
    /// Pushed only if the rule's Notify != None; the alert itself, though it exists, is readable by the UI anyway.
    public string Title { get; set; } = string.Empty;
    public string Body { get; set; } = string.Empty;
    /// List of RuleConditions that sparked the alert — exactly what drives an audit / undo of an agent-generated rule.
    public string MatchedConditionsJson { get; set; } = "[]";
    /// Problem-stamped details (same as the UI's "what was tried") — for the seamless transition to "fix + report".
    public string DiffSummaryJson { get; set; } = "{}";
    public DateTime TriggeredAt { get; set; }
    /// <summary>
    /// Baseline and candidate snapshot ids are non-nullable, so every alert names both sides of the
    /// comparison it came from.
    /// </summary>
    public Guid BaselineSnapshotId { get; set; }
    public Guid CandidateSnapshotId { get; set; }
    /// <summary>
    /// Defaults to false, so every new alert starts unacknowledged.
    /// </summary>
    public bool Acknowledged { get; set; }
    public string DeliveryStatusJson { get; set; } = "{}";
    public DateTime CreatedAt { get; set; }
}

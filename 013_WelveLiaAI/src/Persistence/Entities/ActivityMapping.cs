namespace WelveLia.AI.Persistence.Entities;

/// Map of one discovery node to a canonical activity. Links are scoped per business process.
public class ActivityMapping
{
    public Guid Id { get; set; }
    public Guid BusinessProcessId { get; set; }
    /// Graph node id whose display name builds the link (group:pathKey, activity:name).
    public string SourceNodeId { get; set; } = null!;
    public string SourceKind { get; set; } = "discovered";
    public string SourceActivityName { get; set; } = string.Empty;
    public Guid CanonicalActivityId { get; set; }
    /// <summary>
    /// Confidence defaults to 1, so a mapping saved without a score counts as fully certain.
    /// SourceKind likewise defaults to "discovered".
    /// </summary>
    public double Confidence { get; set; } = 1d;
    public bool IsManualOverride { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}

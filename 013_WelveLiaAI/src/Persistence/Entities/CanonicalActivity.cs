namespace WelveLia.AI.Persistence.Entities;

/// Canonical activity unifying heterogeneous names of one scope.
public class CanonicalActivity
{
    public Guid Id { get; set; }
    /// <summary>
    /// CanonicalName uniqueness is per BusinessProcessId, so the same name may appear under
    /// different processes.
    /// </summary>
    public Guid BusinessProcessId { get; set; }
    public string CanonicalName { get; set; } = string.Empty;
    /// Canonical activities are unique within one business process.
    /// Hierarchical path of a status activity: ["Вложенный код"]. Null — flat activity; type "status" lives here
    /// and in the parent canonical through the hierarchy — there is no separate ActivityType column.
    public string? HierarchyPathJson { get; set; }
    public DateTime CreatedAt { get; set; }
}

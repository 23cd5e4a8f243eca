/*
 * Describes one change to a process-model tree node: which map and tree, what kind of change,
 * optional node metadata, and flags for what the user may do with it.
 */
using WelveLia.Shared.Enums;

namespace WelveLia.Application.DTOs.ProcessModeling.Tree;

public record TreeNodeChangePayload
{
    /// <summary>
    /// Members marked required must be set in every object initializer, or the code won't compile.
    /// </summary>
    public required Guid MapId { get; init; }
    public Guid? ParentMapId { get; init; }
    public required TreeType TreeType { get; init; }
    public required TreeChangeType ChangeType { get; init; }
    public AccessRole UserRole { get; init; }
    public string? Title { get; init; }
    public byte? Level { get; init; }
    public string? Notation { get; init; }
    public string? Identifier { get; init; }
    public ApprovalState? Status { get; init; }
    public string? ProcessNumber { get; init; }
    public Guid? OldParentMapId { get; init; }
    public DateTime? CreatedOn { get; init; }
    /// <summary>
    /// Defaults to the UTC time when the instance is created, unless an initializer sets it.
    /// </summary>
    public DateTimeOffset Timestamp { get; init; } = DateTimeOffset.UtcNow;
    public bool IsAllowToNavigate { get; init; }
    public bool IsAllowToRemove { get; init; }
    public bool IsAllowToEdit { get; init; }
}

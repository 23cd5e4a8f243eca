using WelveLia.Shared.Enums;

namespace WelveLia.ViewModels.ActionHub;

/// <summary>
/// VM для отображения события изменения состояния редактируемости карты в UI
/// </summary>
public sealed record MapEditableStateChangedEventView
{
    public required Guid MapId { get; init; }
    public required Guid BranchId { get; init; }
    public required bool IsEditable { get; init; }
    /// <summary>
    /// Required yet nullable: callers must set it explicitly, even when null.
    /// </summary>
    public required ApprovalState? ApprovalState { get; init; }
    /// <summary>
    /// Reason and InitiatorUserId are optional and may be absent.
    /// </summary>
    public string? Reason { get; init; }
    public Guid? InitiatorUserId { get; init; }
    public required DateTimeOffset Timestamp { get; init; }
}

namespace WelveLia.ViewModels.ActionHub;

/// <summary>
/// VM для отображения события отмены черновика в UI
/// </summary>
public sealed record DraftDiscardedEventView
{
    /// <summary>
    /// ID карты
    /// </summary>
    public required Guid MapId { get; init; }
    
    /// <summary>
    /// ID удаленной ветки черновика
    /// </summary>
    public required Guid DiscardedBranchId { get; init; }
    
    /// <summary>
    /// ID пользователя, выполнившего отмену
    /// </summary>
    public Guid? DiscardedByUserId { get; init; }
    
    /// <summary>
    /// Отображаемое имя пользователя
    /// </summary>
    public string? DiscardedByDisplayName { get; init; }
    
    /// <summary>
    /// ID ветки, на которую переключились
    /// </summary>
    public Guid? SwitchToBranchId { get; init; }
    
    /// <summary>
    /// Номер версии, на которую переключились (если применимо)
    /// </summary>
    public int? SwitchToVersionNumber { get; init; }
    
    /// <summary>
    /// Время события
    /// </summary>
    public required DateTimeOffset Timestamp { get; init; }
}

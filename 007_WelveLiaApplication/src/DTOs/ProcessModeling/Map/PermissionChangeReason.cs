namespace WelveLia.Application.DTOs.ProcessModeling.Map;

/// <summary>
/// Причина изменения прав доступа к карте процесса.
/// </summary>
public enum PermissionChangeReason
{
    /// <summary>
    /// Numbered by position from 1; inserting a reason renumbers the ones after it.
    /// </summary>
    ApprovalStateChanged = 1,
    VersionPublished,
    VariantCreated,
    AccessRulesChanged,
    ShareChanged,
    ApprovalModeToggled,
    TakenToEditing
}

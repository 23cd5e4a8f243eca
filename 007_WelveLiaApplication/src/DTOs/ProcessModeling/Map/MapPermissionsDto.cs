using WelveLia.Shared.Enums;

namespace WelveLia.Application.DTOs.ProcessModeling.Map;

/// <summary>
/// Every flag defaults to false, so a flag left unset denies that action.
/// </summary>
public sealed record MapPermissionsDto
{
    // Раздельные флаги для трёх субресурсов: canvas, properties, comments.
    public bool CanView { get; init; }
    public bool CanEditCanvas { get; init; }
    public bool CanEditProperties { get; init; }

    /// <summary>Можно ли менять уровень карты.</summary>
    public bool CanChangeLevel { get; init; }

    /// <summary>Можно ли добавлять комментарии при аппруве.</summary>
    public bool CanAddComments { get; init; }

    /// <summary>Можно ли резолвить/переоткрывать комментарии при аппруве.</summary>
    public bool CanResolveComments { get; init; }

    public bool CanApprove { get; init; }
    public bool CanTakeToEditing { get; init; }
    public bool CanPublish { get; init; }
    public bool CanCreateVariant { get; init; }

    /// <summary>
    /// Null when no approval state is supplied, so callers must handle that case.
    /// </summary>
    public ApprovalState? CurrentApprovalState { get; init; }

    public bool IsDraftBranch { get; init; }
    public bool IsLatestDraftBranch { get; init; }

    /// <summary>True если аппрув включён в настройках процесса.</summary>
    public bool IsApprovalEnabled { get; init; }

    /// <summary>
    /// Null when no role is supplied.
    /// </summary>
    public AccessRole? UserRole { get; init; }
}

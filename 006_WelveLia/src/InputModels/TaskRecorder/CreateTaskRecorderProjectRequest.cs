using System.ComponentModel.DataAnnotations;
using WelveLia.Domain.Common.Interfaces;

namespace WelveLia.InputModels.TaskRecorder;

/// <summary>
/// Only Name carries validation. The ids and DashboardSourceUrl may be null, and no attribute
/// checks the URL's format.
/// </summary>
public class CreateTaskRecorderProjectRequest : IResourceRequest
{
    /// <summary>
    /// Не заполнять, если необходимо создать новый проект.
    /// Заполнить, если созданный проект нужно отредактировать
    /// </summary>
    public Guid? Id { get; set; }
    
    /// <summary>
    /// Whitespace-only names fail Required as well.
    /// </summary>
    [Required]
    [MinLength(1)]
    public required string Name { get; set; }

    public WelveLia.Domain.TaskRecorder.Entities.PaginationConstraint? PaginationConstraintRequest { get; set; }

    /// <summary>
    /// Если нужно среасоздать существующего проект,
    /// то в этом поле указывается Id проекта, с которого нужно снять вотчер
    /// </summary>
    public Guid? SourceProjectId { get; set; }
    
    /// <summary>
    /// Указывается, если проект создаётся по проекту с которого был снят slave-watcher
    /// </summary>
    public Guid? SourceProjectBranchId { get; set; }

    /// <summary>
    /// Ссылка на расчётный документ с метриками для дашбоарда
    /// </summary>
    public string? DashboardSourceUrl { get; set; }

    public string GetResourceId() => Id.ToString();
}

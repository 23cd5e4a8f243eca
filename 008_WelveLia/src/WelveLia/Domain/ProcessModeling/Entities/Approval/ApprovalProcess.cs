using WelveLia.Domain.Common.Interfaces;
using WelveLia.Domain.ProcessModeling.Entities.ApprovalTemplates;
using WelveLia.Domain.ProcessModeling.Entities.Map;
using WelveLia.Shared.Enums;

namespace WelveLia.Domain.ProcessModeling.Entities.Approval;

/// <summary>
/// Процесс согласования
/// </summary>
public class ApprovalProcess : IAuditableEntity
{
    public Guid Id { get; set; }

    public Guid MapId { get; set; }

    public Map.Map Map { get; set; }

    /// <summary>
    /// Историческая запись о статусах текущего проекта
    /// </summary>
    public List<ApprovalProcessHistory> Histories { get; set; } = [];

    /// <summary>
    /// Название текущего процесса
    /// </summary>
    public string Name => Map?.Title ?? "undefined";

    /// <summary>
    /// ProcessId is MapId under another name.
    /// </summary>
    public Guid ProcessId => MapId;

    /// <summary>
    /// Текущий статус процесса.
    /// </summary>
    public ApprovalState CurrentState { get; set; }

    /// <summary>
    /// Список стадий процесса.
    /// </summary>
    public List<ApprovalStageRun> StageRuns { get; set; } = [];

    /// <summary>
    /// Было ли отредактировано поколдистадий
    /// </summary>
    public bool IsTemplateEdited { get; set; }

    /// <summary>
    /// Напрямую ли опубликовать? Либо опубликовать через дату
    /// </summary>
    public bool PublishImmediately { get; set; }

    /// <summary>
    /// Запретить менять состав утверждающих? (Выключатель)
    /// </summary>
    public bool BanChangeApprovers { get; set; }

    /// <summary>
    /// Запретить менять состав заместителей утверждающих? (Выключатель)
    /// </summary>
    public bool BanChangeApproverDeputies { get; set; }

    /// <summary>
    /// Дата и время публикации
    /// </summary>
    public DateTime? PublishDateTime { get; set; }

    /// <summary>
    /// Экземпляр по управлению ветками процесса. Используется после того как процилось согласование
    /// </summary>
    public Guid? ApprovalBranchId { get; set; }

    public Guid? ApprovalTemplateId { get; set; }

    public ApprovalTemplate ApprovalTemplate { get; set; }

    /// <summary>
    /// Кто создал
    /// </summary>
    public Guid CreatedBy { get; set; }

    /// <summary>
    /// Дата создания
    /// </summary>
    public DateTime CreatedOn { get; set; }

    /// <summary>
    /// Кто менял последний раз 
    /// </summary>
    public Guid LastModifiedBy { get; set; }

    /// <summary>
    /// Дата и время модификации последнего поля
    /// </summary>
    public DateTime? LastModifiedOn { get; set; }

    /// <summary>
    /// Walks stages in ascending Order and returns the first whose result is not true, marking it
    /// active. A rejected stage (false) is returned as well as a pending one (null), so a rejection
    /// stops progress there. Returns null only when every stage has approved, or when there are no
    /// stages.
    /// </summary>
    public ApprovalStageRun? GetCurrentStageRun(DateTime currentTime)
    {
        // OrderBy is stable, so stages with equal Order keep their list order.
        var orderedStages = StageRuns.OrderBy(s => s.Order);
        foreach (var stage in orderedStages)
        {
            var (_, _, _, hasApproved) = stage.GetVoteResults(currentTime);
            if (hasApproved is false or null)
            {
                // IsActive is not mapped, so this flag lives only on the loaded instance and is
                // never saved.
                stage.IsActive = true;
                return stage;
            }
        }

        return null;
    }
}

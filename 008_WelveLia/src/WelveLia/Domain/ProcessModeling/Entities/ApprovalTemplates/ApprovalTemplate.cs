using WelveLia.Domain.Common.Interfaces;
using WelveLia.Domain.ProcessModeling.Entities.Approval;

namespace WelveLia.Domain.ProcessModeling.Entities.ApprovalTemplates;

/// <summary>
/// Stages is not initialised, so it stays null until loaded or assigned.
/// </summary>
public class ApprovalTemplate : IAuditableEntity
{
    // ID чтобы прикреплять к карте
    public Guid Id { get; set; }

    // Название шаблона согласования
    public string TemplateName { get; set; }

    // Название согласования
    public string ApprovalName { get; set; }

    // Описание согласования
    public string ApprovalDescription { get; set; }

    // Стадии шаблона согласования
    public List<ApprovalStage> Stages { get; set; }

    // Напрямую ли опубликовать? Либо опубликовать без ветвления, опубликовать с датой
    public bool PublishImmediately { get; set; }

    // Запретить менять состав утверждающих? (Выключатель)
    public required bool BanChangeApprovers { get; set; }

    // Запретить менять состав заместителей утверждающих? (Выключатель)
    public bool BanChangeApproverDeputies { get; set; }

    public Guid CreatedBy { get; set; }
    public DateTime CreatedOn { get; set; }
    public Guid LastModifiedBy { get; set; }
    public DateTime? LastModifiedOn { get; set; }

    /// <summary>
    /// ApprovalProcess.ApprovalTemplateId is nullable, so a process need not come from any
    /// template.
    /// </summary>
    public IEnumerable<ApprovalProcess> ApprovalProcesses { get; set; }
}

using WelveLia.Domain.ProcessModeling.Enums;
using System.ComponentModel.DataAnnotations.Schema;

namespace WelveLia.Domain.ProcessModeling.Entities.Approval;

/// <summary>
/// ChangedBy and ActionPayloadJson are stored in json columns as raw strings, so the database
/// accepts them only as valid JSON.
/// </summary>
public class ApprovalProcessHistory
{
    public Guid Id { get; set; }

    public Guid ApprovalProcessId { get; set; }

    public ApprovalProcess ApprovalProcess { get; set; }

    /// <summary>
    /// Кто менял запись
    /// </summary>
    [Column(TypeName = "json")]
    public string? ChangedBy { get; set; }

    /// <summary>
    /// Комментарий отправителя
    /// </summary>
    public string? Comment { get; set; }

    public DateTime ChangedOn { get; set; }

    /// <summary>
    /// Текущий статус записи в плане согласования 
    /// </summary> 
    public ApprovalHistoryActionType ActionType { get; set; }

    /// <summary>
    /// Вспомогательная нагрузка 
    /// </summary>
    [Column("ActionPayload", TypeName = "json")]
    public string? ActionPayloadJson { get; set; }
}

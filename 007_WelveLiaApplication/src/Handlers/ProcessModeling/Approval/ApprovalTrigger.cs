using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Bson.Serialization.Attributes;


namespace WelveLia.Application.Handlers.ProcessModeling.Approval;

/// <summary>
/// Набор допустимых триггеров (действий, меняющих состояние) для стейт-машины согласования.
/// </summary>
public enum ApprovalTrigger
{
    /// <summary>
    /// No explicit values, so StartEditing is 0 and inserting a trigger renumbers those after it.
    /// </summary>
    StartEditing,
    StartApproval,
    RequestRevision,
    Publish,
    SchedulePublication,
    MarkOverdue,
    CompletePublication,
    Pause
}

namespace WelveLia.Application.DTOs.ProcessModeling.Approval.HistoryActionTypes
{
    /// <summary>
    /// Пейлоуд истечения срока проведения этапа согласования
    /// </summary>
    public class StageApprovalDateExpiredPayload : HistoryActionPayload
    {
    }
}

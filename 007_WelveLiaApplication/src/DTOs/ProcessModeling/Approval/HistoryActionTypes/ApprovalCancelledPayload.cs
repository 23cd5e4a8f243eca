namespace WelveLia.Application.DTOs.ProcessModeling.Approval.HistoryActionTypes;

/// <summary>
///     DTO pre akvciu 'Schvaľovanie zrušené'.
/// </summary>
public class ApprovalCancelledPayload : HistoryActionPayload
{
}

namespace WelveLia.Application.DTOs.ProcessModeling.Approval.HistoryActionTypes
{
    /// <summary>
    /// Данные пользовательского действия согласовании
    /// </summary>
    public abstract class HistoryActionPayload
    {
    }
}

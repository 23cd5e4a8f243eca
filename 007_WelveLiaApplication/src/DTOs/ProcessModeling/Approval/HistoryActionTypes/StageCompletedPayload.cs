namespace WelveLia.Application.DTOs.ProcessModeling.Approval.HistoryActionTypes
{
    /// <summary>
    /// Пейлоуд завершение этапа согласования
    /// </summary>
    /// <param name="stageName">Имя этапа</param>
    /// <param name="stageNumber">Номер этапа</param>
    public class StageCompletedPayload(string stageName, int stageNumber) : HistoryActionPayload
    {
        /// <summary>
        /// Имя этапа
        /// </summary>
        public string StageName { get; set; } = stageName;
        /// <summary>
        /// Номер этапа
        /// </summary>
        public int StageNumber { get; set; } = stageNumber;
    }
}

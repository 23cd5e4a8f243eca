using WelveLia.Application.DTOs.ProcessModeling.Approval.HistoryActionTypes.Enums;

namespace WelveLia.Application.DTOs.ProcessModeling.Approval.HistoryActionTypes
{
    /// <summary>
    /// Пейлоуд получения решения согласующего
    /// </summary>
    /// <param name="decisionType">Тип решения согласующего</param>
    public class VoteReceivedPayload(HistoryDecisionType decisionType) : HistoryActionPayload
    {
        /// <summary>
        /// Тип решения согласующего
        /// </summary>
        public HistoryDecisionType DecisionType { get; set; } = decisionType;
    }
}

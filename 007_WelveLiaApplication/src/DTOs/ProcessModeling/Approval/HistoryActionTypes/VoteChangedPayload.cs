using WelveLia.Application.DTOs.ProcessModeling.Approval.HistoryActionTypes.Enums;

namespace WelveLia.Application.DTOs.ProcessModeling.Approval.HistoryActionTypes
{
    /// <summary>
    /// Пейлоуд изменения решения согласующего
    /// </summary>
    /// <param name="decisionType">Тип решения согласующего</param>
    public class VoteChangedPayload(HistoryDecisionType decisionType) : HistoryActionPayload
    {
        /// <summary>
        /// Тип решения согласующего
        /// </summary>
        public HistoryDecisionType DecisionType { get; set; } = decisionType;
    }
}

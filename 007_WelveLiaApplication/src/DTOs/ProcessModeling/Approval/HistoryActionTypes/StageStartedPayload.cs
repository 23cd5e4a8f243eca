/*
 * Carries the name and number of an approval stage as history-action data when that stage starts.
 */
namespace WelveLia.Application.DTOs.ProcessModeling.Approval.HistoryActionTypes
{
    public class StageStartedPayload(string stageName, int stageNumber) : HistoryActionPayload
    {
        public string StageName { get; set; } = stageName;
        public int StageNumber { get; set; } = stageNumber;
    }
}

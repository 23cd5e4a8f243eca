/*
 * One activity with its frequency and average duration per object type.
 */
namespace WelveLia.AI.Models.Ocpm
{
    public sealed record OcDfgNode(
        string Activity,
        Dictionary<string, int> FrequencyByType,
        Dictionary<string, TimeSpan> AvgDurationByType);
}

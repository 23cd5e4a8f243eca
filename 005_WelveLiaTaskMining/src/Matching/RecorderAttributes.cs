/*
 * Department label and recorder id found for one trace.
 */
namespace WelveLia.TaskMining.Matching
{
    public record RecorderAttributes(string Department, int RecorderId);
}

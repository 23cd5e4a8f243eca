/*
 * Names, by its string id, the job that a stop request targets.
 */
namespace WelveLia.InputModels;

public class StopJobRequest
{
    public string JobId { get; set; }
}

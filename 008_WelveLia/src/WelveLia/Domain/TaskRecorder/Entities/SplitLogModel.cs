/*
 * Lists the Guid ids of the events a log split works on.
 */
namespace WelveLia.Domain.TaskRecorder.Entities;

public class SplitLogModel
{
    public List<Guid> EventIds { get; set; }
}

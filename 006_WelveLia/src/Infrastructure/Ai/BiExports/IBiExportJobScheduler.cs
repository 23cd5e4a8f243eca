/*
 * Queues generation of an export by its id. The void return gives the caller no job handle.
 */
namespace WelveLia.Infrastructure.Ai.BiExports;

public interface IBiExportJobScheduler
{
    void EnqueueGeneration(Guid exportId);
}

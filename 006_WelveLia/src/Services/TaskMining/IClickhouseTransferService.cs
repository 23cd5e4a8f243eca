/*
 * Transfers working programs and recorder departments to ClickHouse, either at once or scheduled
 * after a delay.
 */
namespace WelveLia.Services.TaskMining;

public interface IClickhouseTransferService
{
    Task ClickhouseTransferWorkingPrograms();
    Task ScheduleTransferWorkingPrograms(TimeSpan delay);

    Task ClickhouseTransferRecorderDepartments();
    Task ScheduleTransferRecorderDepartments(TimeSpan delay);
}

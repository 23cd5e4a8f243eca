/*
 * Bulk-inserts user activity events and task records; only the activity insert returns a value, a
 * long.
 */
using WelveLia.InputModels.TaskRecorder;

namespace WelveLia.Services.RawSqlService;

public interface IRawSqlWriter
{
    Task<long> InsertActivityEvents(
        IReadOnlyCollection<CreateUserActivityRequest> userActivity,
        CancellationToken ct = default);

    Task InsertTaskRecords(
        IReadOnlyCollection<CreateUserTaskRecordRequest> taskRecords,
        CancellationToken ct = default);
} 

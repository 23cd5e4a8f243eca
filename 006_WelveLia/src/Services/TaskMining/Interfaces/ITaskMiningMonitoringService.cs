/*
 * Defines task-mining health monitoring: a Hangfire health-check job, Clickhouse migration and
 * connectivity checks, detection of inactive clients, listing alerts and updating their status,
 * and putting recorders' last-seen times from a cache.
 */
using WelveLia.Application.DTOs.TaskRecorder;
using WelveLia.Domain.TaskMining.Entities;
using WelveLia.HangfireAddons;

namespace WelveLia.Services.TaskMining.Interfaces;

public interface ITaskMiningMonitoringService
{
    [ShortRetentionJob(5)]
    [Hangfire.Queue("task-mining")]
    Task CheckHealthTaskMining(CancellationToken cToken);

    Task CheckClickhouseMigrationStatus(CancellationToken cToken);
    Task<bool> CheckClickhouseConnectivity(CancellationToken cToken);

    Task DetectInactiveClients(CancellationToken cToken);

    Task<IReadOnlyList<MonitoringAlert>> GetActiveAlerts(CancellationToken cToken);

    Task<Guid> UpdateAlertStatus(Guid alertId, AlertStatusUpdateDto dto, CancellationToken cToken);

    /// <summary>
    /// IsThereActiveAlerts is the only member here without a CancellationToken.
    /// </summary>
    Task<bool> IsThereActiveAlerts();

    Task PutRecordersLastSeenFromCache(CancellationToken cToken);
}

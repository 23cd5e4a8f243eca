/*
 * Builds the monitor list with a KPI block: online monitors, total monitors, events since midnight
 * UTC, and the total event volume of the monitors' logs. Monitors and their log ids per recorder
 * come from the read service. Event counts come from the Graylog repository. If counting fails for
 * any reason other than cancellation, the error is logged and both event figures are null, so the
 * monitor list is still returned.
 */
using Microsoft.Extensions.Logging;
using WelveLia.TaskMining.Read;
using WelveLia.TaskMining.Read.Dtos;
using WelveLia.Infrastructure.Clickhouse.Repositories;

namespace WelveLia.BusinessLayers.TaskRecoreder;

public class MonitorsShowcaseService
{
    private readonly MonitorReadService _monitorReadService;
    private readonly IGrayLogRepository _grayLogRepository;
    private readonly ILogger<MonitorsShowcaseService> _logger;

    public MonitorsShowcaseService(
        MonitorReadService monitorReadService,
        IGrayLogRepository grayLogRepository,
        ILogger<MonitorsShowcaseService> logger)
    {
        _monitorReadService = monitorReadService;
        _grayLogRepository = grayLogRepository;
        _logger = logger;
    }

    public async Task<MonitorListResponseDto> GetMonitorsAsync(CancellationToken cancellationToken)
    {
        var read = await _monitorReadService.GetMonitorsAsync(cancellationToken);
        var (eventsToday, volume7Days) = await CountEventsAsync(read.LogIdsByRecorder, cancellationToken);

        // "Online" is compared with exact, case-sensitive string equality.
        var kpi = new MonitorsKpiDto(
            read.Monitors.Count(monitor => monitor.Status == "Online"),
            read.Monitors.Count,
            eventsToday,
            volume7Days);

        return new MonitorListResponseDto(read.Monitors, kpi);
    }

    private async Task<(long? EventsToday, long? Volume7Days)> CountEventsAsync(
        IReadOnlyDictionary<int, IReadOnlyList<int>> logIdsByRecorder,
        CancellationToken cancellationToken)
    {
        // The filter below lets OperationCanceledException propagate, while any other exception in
        // this block, including one from the volume sum, becomes (null, null).
        try
        {
            // Flattens and de-duplicates the ids so a log shared by recorders is queried once,
            // e.g. {1:[10,11], 2:[11]} gives [10, 11].
            var allLogIds = logIdsByRecorder.Values
                .SelectMany(logIds => logIds)
                .Distinct()
                .ToList();
            // With no log ids the repository is not called, and the empty map leads to
            // per-recorder sums built from no counts.
            var eventCountsByLogId = allLogIds.Count == 0
                ? new Dictionary<int, int>()
                : await _grayLogRepository.GetEventsCountsInLogBatch(allLogIds);
            var volumesByRecorder = MonitorVolumeCalculator.SumByRecorder(logIdsByRecorder, eventCountsByLogId);
            // DateTime.UtcNow.Date is today's midnight in UTC, so "today" follows UTC, not local
            // time.
            var eventsToday = await _grayLogRepository.GetTotalEventsCountSince(DateTime.UtcNow.Date, cancellationToken);

            // Volume is the sum of the per-recorder totals.
            return (eventsToday, volumesByRecorder.Values.Sum());
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            _logger.LogError(e, "Failed to count monitor events in ClickHouse, returning monitors without event counts");
            return (null, null);
        }
    }
}

/*
 * Computes each recorder's event volume: recorder metadata is queried for distinct recorder/log
 * pairs, the log ids are grouped per recorder, event counts for every distinct log are fetched in
 * one repository batch, and MonitorVolumeCalculator sums them per recorder.
 */
using WelveLia.Services.TaskMining.Interfaces;
using WelveLia.Domain.TaskRecorder.Entities;
using Microsoft.EntityFrameworkCore;
using WelveLia.TaskMining.Read;

namespace WelveLia.Services.TaskMining;

public partial class TaskRecorderService
{
    public async Task<Dictionary<int, long>> CalculateVolumeForRecordersAsync(IReadOnlyCollection<int> recorderIds, CancellationToken ct)
    {
        if (recorderIds.Count == 0)
            return new Dictionary<int, long>();

        // Rows lacking either id are filtered out, so a requested recorder with no linked log is
        // absent from the result rather than mapped to zero.
        var metadataInfo =await _tmDbContext.RecorderMetadata
            .Where(meta =>
                meta.RecorderId != null
                && meta.UserTaskRecordId != null
                && recorderIds.Contains(meta.RecorderId.Value))
            .Select(meta => new
            {
                RecorderId = meta.RecorderId!.Value,
                LogId = meta.UserTaskRecordId!.Value
            })
            .Distinct()
            .ToListAsync(ct);

        var recorderLogsMap = metadataInfo
            .GroupBy(row => row.RecorderId)
            .ToDictionary(
                group => group.Key,
                group => (IReadOnlyList<int>)group
                    .Select(row => row.LogId)
                    .Distinct()
                    .ToList());

        // A log shared by several recorders is requested only once here but is still counted under
        // each of those recorders.
        var allTargetLogIds = recorderLogsMap.Values
            .SelectMany(logIds => logIds)
            .Distinct()
            .ToList();

        var firstEventMap = allTargetLogIds.Count == 0
            ? new Dictionary<int, int>()
            : await _grayLogRepository.GetEventsCountsInLogBatch(allTargetLogIds);

        return MonitorVolumeCalculator.SumByRecorder(recorderLogsMap, firstEventMap);
    }
}

/*
 * Splits a stored task recorder log into several logs at caller-chosen events, with each chosen
 * event starting a new segment. The log is loaded with its events and nodes in event-time order.
 * Each run of events before a chosen event, with its matching nodes, moves into a new log, and the
 * last run stays in the original. Durations and start times are recomputed, an audit entry is
 * written, and everything is saved in one SaveChangesAsync call.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using WelveLia.Application.Exceptions;
using WelveLia.Domain.Core.Audit.Enums;
using WelveLia.Domain.TaskRecorder.Entities;
using WelveLia.Models.Audit;
using WelveLia.Services.Interfaces.Audit;
using WelveLia.Services.TaskMining.Interfaces;

namespace WelveLia.Services.TaskMining
{
    public partial class TaskRecorderProjectLogService : ITaskRecorderProjectLogService
    {
        public async Task SplitProjectLogAsync(Guid logId, List<Guid> eventIds)
        {
            // Sorting the included events and nodes by EventTime makes list positions follow time
            // order, which the index arithmetic below relies on.
            var log = await _context.TaskRecorderProjectLogs
                .AsSplitQuery()
                .Include(x => x.LogEvents.OrderBy(c=>c.EventTime))
                .Include(x => x.Nodes.OrderBy(c => c.EventTime))
                .Include(x => x.Recorders)
                .FirstOrDefaultAsync(x => x.Id == logId);

            if (log is null) throw new NotFoundException("Log not found");

            int fromIndex = 0;

            // A separate copy keeps indices stable while events are removed from log.LogEvents
            // inside the loop.
            var eventsToMove = log.LogEvents.ToList();

            // Chosen ids are visited in event-time order, not the caller's order, and ids not in
            // this log are ignored.
            var orderedEventIds = eventsToMove.Where(e => eventIds.Contains(e.Id)).Select(x => x.Id);

            foreach (var eventId in orderedEventIds)
            {
                var endIndex = eventsToMove.FindIndex(x => x.Id == eventId);

                var newLog = new TaskRecorderProjectLog
                {
                    Id = Guid.NewGuid(),
                    TaskRecordProjectId = log.TaskRecordProjectId,
                    SourceRecordId = log.SourceRecordId,
                    Recorders = log.Recorders,
                    CreatedAt = log.CreatedAt,
                    LogEvents = new List<TaskRecorderProjectLogEvent>(),
                    Nodes = new List<TaskRecorderProjectLogNode>()
                };

                // Events before the selected one move, and the selected event starts the next
                // segment. If the selected event is the first remaining one, nothing moves and
                // no new log is created.
                var toMove = eventsToMove.Skip(fromIndex).Take(endIndex - fromIndex).ToList();

                if (toMove.Count == 0) continue;

                foreach(var subEvent in toMove)
                {
                    log.LogEvents.Remove(subEvent);
                    newLog.LogEvents.Add(subEvent);

                    // A node is matched either through the event's MarkedEventNodeId or by
                    // pointing back to the event through EventId.
                    var node = log.Nodes.FirstOrDefault(x=> x.Id == subEvent.MarkedEventNodeId || x.EventId == subEvent.Id);

                    if (subEvent.MarkedEventNodeId is not null && node is not null ||
                        (node is not null && node?.SourceLogId != newLog.Id))
                    {
                        log.Nodes.Remove(node);
                        newLog.Nodes.Add(node);
                    }
                }

                // For moved events at 10:00 and 10:07, LogDuration is 7 minutes and CreatedAt
                // becomes 10:00.
                newLog.LogDuration =
                    newLog.LogEvents.Last().EventTime - newLog.LogEvents.First().EventTime;

                newLog.CreatedAt = newLog.LogEvents.First().EventTime;

                _context.TaskRecorderProjectLogs.Add(newLog);

                // With events A B C D E and C and E chosen, the first pass moves A B, the second
                // moves C D, and E stays in the original log.
                fromIndex = endIndex;
            }

            // The original keeps every event from the last chosen one onward, so it still has
            // events whenever it started with any.
            log.LogDuration =
                    log.LogEvents.Last().EventTime - log.LogEvents.First().EventTime;

            log.CreatedAt = log.LogEvents.First().EventTime;

            await _securityAuditService.LogInfo(new SecurityLogArguments<LoggableAction>
            {
                Action = LoggableAction.Update,
                ActionResult = AuditOperationResult.Success,
                Resource = nameof(TaskRecorderProjectLog),
                ResourceId = log.Id.ToString(),
                Message = "Splitting log in project"
            });

            await _context.SaveChangesAsync();
        }
    }
}

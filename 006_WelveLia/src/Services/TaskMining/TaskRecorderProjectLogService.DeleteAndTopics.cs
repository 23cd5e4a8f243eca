/*
 * Deletes task recorder project logs, rewrites a log's node list so that one action node is
 * replaced by deleted-chain nodes for the events it spanned, and collects distinct topic names
 * from recorded UI events. Deletion reads the owning project's auto-update flag, removes the row,
 * recalculates markup parameters when the flag is set, and writes a security audit entry. Topic
 * extraction loads every referenced user event in one query, then parses a quoted Name value from
 * each event's XPath.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using WelveLia.Application.Exceptions;
using WelveLia.Domain.Common.Enums;
using WelveLia.Domain.Core.Audit.Enums;
using WelveLia.Domain.TaskRecorder.Entities;
using WelveLia.Domain.TaskRecorder.Interfaces;
using WelveLia.Models.Audit;
using WelveLia.Services.Interfaces.Audit;
using WelveLia.Services.TaskMining.Interfaces;
using System.Text.RegularExpressions;

namespace WelveLia.Services.TaskMining;

public partial class TaskRecorderProjectLogService : ITaskRecorderProjectLogService
{
    public async Task DeleteAsync(Guid id)
    {

        // The join captures the project's auto-update flag before the row is removed; an unknown
        // id throws NotFoundException, so nothing is deleted or audited.
        var log = await _db.TaskRecorderProjectLogs.Where(x => x.Id == id)
            .Join(_db.TaskRecorderProjects, log => log.TaskRecordProjectId, project => project.Id,
                (log, project) => new 
                { 
                    log.Id, 
                    log.TaskRecordProjectId, 
                    project.SearchSettings.EnabledAutoUpdate 
                })
            .FirstOrDefaultAsync()
            ?? throw new NotFoundException("Log not found");

        // ExecuteDeleteAsync sends the DELETE straight to the database without going through the
        // change tracker.
        await _db.TaskRecorderProjectLogs.Where(x => x.Id == id)
            .ExecuteDeleteAsync();

        if(log.EnabledAutoUpdate)
            await _projectSearchSettingsService.RecalculateMarkupParametersAsync(log.TaskRecordProjectId);

        await securityAuditService.LogInfo(new SecurityLogArguments<LoggableAction>
        {
            Action = LoggableAction.Delete,
            ActionResult = AuditOperationResult.Success,
            Resource = "TaskRecorderProjectLog",
            ResourceId = id.ToString(),
            Message = "Deleting log from project"
        });
    }


    private async Task CtrlVDelete<TNode, TEvent>(
        Guid? nodeId,
        ITaskRecorderLog<TNode, TEvent> log)
        where TNode : ITaskRecorderLogNode, new()
        where TEvent : ITaskRecorderLogEvent
    {
        // Both lists are sorted by EventTime so that list positions follow time order for the
        // index arithmetic below.
        var nodes = log.Nodes.OrderBy(c => c.EventTime).ToList();
        var events = log.LogEvents.OrderBy(c => c.EventTime).ToList();

        var node = nodes.FirstOrDefault(x => x.Id == nodeId) ??
            throw new NotFoundException("Node not found");

        // The position is taken before removal so the generated nodes land where the removed node
        // was.
        var index = nodes.IndexOf(node);

        if (node.Action == null)
            return;

        var startEvent = events.FirstOrDefault(x => node.StartTaskEventId == x.Id);
        var startEventIndex = events.IndexOf(startEvent);

        var endEvent = events.FirstOrDefault(x => node.EndTaskEventId == x.Id);
        var endEventIndex = events.IndexOf(endEvent);

        // Example: start at index 3 and end at index 5 give a count of 3, covering events 3, 4 and
        // 5.
        if (endEventIndex - startEventIndex + 1 < 0)
            return;

        var eventsToDelete = events.GetRange(startEventIndex, endEventIndex - startEventIndex + 1);

        // Each event in the span gets its own DeletedChain node tied to this log.
        var generatedNodes = eventsToDelete.Select(
            taskRecorderLogEvent => new TNode
            {
                NodeType = LogNodeType.DeletedChain,
                EventId = taskRecorderLogEvent.Id,
                EventTime = taskRecorderLogEvent.EventTime,
                SourceLogId = log.Id
            }).ToList();

        nodes.Remove(node);
        // Existing nodes already pointing at one of these events are dropped, so each event ends
        // up with a single node.
        nodes = nodes.Where(x => !generatedNodes.Any(c => c.EventId == x.EventId)).ToList();
        nodes.InsertRange(index, generatedNodes);

        // The events lose their link to a marked node, since that node no longer exists.
        foreach (var e in eventsToDelete)
            e.MarkedEventNodeId = null;

        log.Nodes = nodes;
    }

    public async Task<List<string?>> GetTopicsAsync(List<TaskRecorderProjectLog> logs)
    {
        Regex keyRegex = new Regex(@"'.*?'");
        List<string?> topics = [];

        // Only TaskRecorderEvent nodes supply ids, so the database query covers just those events.
        var eventsIds = logs.SelectMany(x => x.Nodes.Where(c => c.Event != null && c.NodeType == LogNodeType.TaskRecorderEvent).Select(c => c.Event.EventId));
        var events = await _db.UserEvents.AsNoTracking().Where(x => eventsIds.Contains(x.Id)).ToListAsync();

        foreach (var log in logs.SelectMany(c => c.Nodes.Where(x => x.Event != null)))
        {
            var tEvent = events.FirstOrDefault(x => x.Id == log.Event.EventId);
            // The third slash-separated segment is taken; for "/a/b[@Name='x']" the split gives
            // "", "a", "b[@Name='x']".
            var xpath = tEvent?.XPath?.Split('/')?.ElementAtOrDefault(2);

            if (xpath is not null && xpath.Contains("@Name="))
            {
                try
                {
                    // Adding 5 places the start on the "=" of "@Name=", and the regex then finds
                    // the first single-quoted text after it.
                    var index = xpath.IndexOf("@Name=", StringComparison.Ordinal) + 5;
                    var str = xpath.Substring(index);

                    var matches = keyRegex.Matches(str);

                    if (matches.Count > 0)
                    {
                        string name = matches[0].Value.Trim('\'');

                        // Example: "Report - Editor" becomes "Editor"; the em-dash separator is
                        // handled the same way.
                        if (name.Contains(" - "))
                            name = name.Split(" - ").Last();

                        if (name.Contains(" — "))
                            name = name.Split(" — ").Last();

                        topics.Add(name);
                    }
                }
                catch (Exception) { }
            }
        }

        // Distinct removes repeated names, so each topic appears once.
        return topics.Distinct().ToList();
    }
}

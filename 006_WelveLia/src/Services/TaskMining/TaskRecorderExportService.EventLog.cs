/*
 * Builds an event log export for the selected task recorder projects by loading each recorded
 * process with its time-ordered actions, turning them into traces and writing one row per step
 * that pairs it with the step after it. ProcessTrace stamps the recorder name onto every action,
 * TraceAction swaps the name of an action that does not match the project for a localized label,
 * and MapActions folds runs of such actions into one step. The rows are then written as
 * semicolon-separated UTF-8 text or as a one-sheet workbook, and a success entry goes to the
 * security audit log before the bytes are returned.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using DocumentFormat.OpenXml.Spreadsheet;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using WelveLia.Domain.Core.Audit.Enums;
using WelveLia.Domain.TaskRecorder.Entities;
using WelveLia.Export.Excel;
using WelveLia.InputModels.TaskRecorder;
using WelveLia.Models.Audit;
using WelveLia.Services.Interfaces.Audit;
using WelveLia.Services.Interfaces.Core;
using WelveLia.Services.TaskMining.Interfaces;

namespace WelveLia.Services.TaskMining;

public partial class TaskRecorderExportService : ITaskRecorderExportService
{
    public async Task<byte[]> ExportEventLog(ExportEventLogRequestDto dto)
    {
        // Processes with no project are dropped by the null check, and actions are sorted by start
        // time inside the query, so the merging and next-step pairing below rely on this order.
        var processes = await _dbContext.UniversalRecorderProcesses
            .Where(p => p.TaskRecorderProjectId != null && dto.ProjectsIds.Contains(p.TaskRecorderProjectId.Value))
            .Select(p => new
            {
                p.Id,
                RecorderName = p.TaskRecorder.Name,
                Actions = p.ProcessActions.OrderBy(a => a.StartEventTime)
                    .Select(a => new { a.Name, a.IsNotMatchProjectAction, a.StartEventTime, a.EndEventTime
                    }).ToList()
            })
            .ToListAsync();
        // Resolved once and handed to every TraceAction, so all unmatched actions share the same
        // text.
        var notMatchedLabel = _localizer["EventsNotMarkedOnAction"].Value;
        // Merging happens before pairing, so a run of unmatched actions becomes a single step
        // whose label is the next status of the action before it.
        var traces = processes.Select(x => new ProcessTrace(x.Id, x.RecorderName,
            MapActions(x.Actions.Select(x => new TraceAction(x.Name, x.IsNotMatchProjectAction, x.StartEventTime, x.EndEventTime,notMatchedLabel)).ToList()))).ToList();
        var data = new List<EventLog>();

        for (var index = 0; index < traces.Count; index++)
        {
            var trace = traces[index];
            for (var i = 0; i < trace.ProcessActions.Count; i++)
            {
                var processAction = trace.ProcessActions[i];
                // For steps A, B, C the rows are (A,B), (B,C) and (C, empty), so the last step of
                // a process has an empty child status. A process without actions adds no rows.
                if (i + 1 < trace.ProcessActions.Count)
                {
                    var nextAction = trace.ProcessActions[i + 1];
                    data.Add(new EventLog(trace.ProcessId.ToString(), processAction.Name, nextAction.Name, processAction.Start, processAction.End,processAction.RecorderName));
                }
                else
                {
                    data.Add(new EventLog(trace.ProcessId.ToString(), processAction.Name, string.Empty, processAction.Start, processAction.End,processAction.RecorderName));
                }
            }
        }

        byte[] array;
        // Any format other than Csv falls through to the workbook branch.
        if (dto.Format == ExportEventLogFormat.Csv)
        {
            var sb = new StringBuilder();
            sb.Append($"{_localizer["CaseId"]};");
            sb.Append($"{_localizer["Status"]};");
            sb.Append($"{_localizer["ChildStatus"]};");
            sb.Append($"{_localizer["DateFrom"]};");
            sb.Append($"{_localizer["DateTo"]};");
            sb.Append($"{_localizer["RecorderName"]};");
            sb.Append(Environment.NewLine);
            foreach (var item in data)
            {
                // Dates use the pattern yyyy-MM-dd HH:mm:ss with no time zone, the same pattern
                // the workbook branch uses.
                sb.AppendLine($"{item.CaseId};{item.StatusName};{item.ChildStatusName};{item.Start:yyyy-MM-dd HH:mm:ss};{item.End:yyyy-MM-dd HH:mm:ss};{item.RecorderName}");
            }

            // The audit message counts requested project ids, not the processes that were found.
            await _securityAuditService.LogInfo(new SecurityLogArguments<LoggableAction>
            {
                Action = LoggableAction.Export,
                ActionResult = AuditOperationResult.Success,
                Resource = "EventLog",
                Message = $"Export event log as CSV. Projects: {dto.ProjectsIds.Count}"
            });
            // Encoding.UTF8.GetBytes writes no byte order mark.
            array = Encoding.UTF8.GetBytes(sb.ToString());
        }
        else
        {
            var excelExport = new ExcelFromTemplateExport();
            // Every column, dates included, is declared as a string, since the dates are
            // preformatted text.
            var headers = new List<ExcelSheetTableHeaderDto>
            {
                new(_localizer["CaseId"], CellValues.String),
                new(_localizer["Status"], CellValues.String),
                new(_localizer["ChildStatus"], CellValues.String),
                new(_localizer["DateFrom"], CellValues.String),
                new(_localizer["DateTo"], CellValues.String),
                new(_localizer["RecorderName"], CellValues.String)
            };
            var rows = data.Select(e => new Collection<object>
            {
                e.CaseId, e.StatusName, e.ChildStatusName,
                e.Start.ToString("yyyy-MM-dd HH:mm:ss"),
                e.End.ToString("yyyy-MM-dd HH:mm:ss"),
                e.RecorderName
            }).ToList();

            var sheet = new ExcelSheetDataDto(
                Name: "Event Log",
                Headers: headers,
                Values: rows);

            var buffer = await excelExport.GetExportFileByteArray(sheet);
            // Written only after the workbook bytes exist, so a failure while building the file
            // leaves no success entry.
            await _securityAuditService.LogInfo(new SecurityLogArguments<LoggableAction>
            {
                Action = LoggableAction.Export,
                ActionResult = AuditOperationResult.Success,
                Resource = "EventLog",
                Message = $"Export event log as XLSX. Projects: {dto.ProjectsIds.Count}"
            });
            array = buffer;
        }

        return array;
    }

    private partial record ProcessTrace
    {
        /// <summary>
        /// Each action is copied with a with expression that sets the recorder name, because the
        /// export reads the name from the action, not from the trace.
        /// </summary>
        public ProcessTrace(Guid processId, string recorderName, List<TraceAction> actions)
            : this(processId, actions.Select(a => a with { RecorderName = recorderName }).ToList()) { }
    }

    private partial record TraceAction
    {
        // An action outside the project's actions carries the not-matched label as its name.
        public TraceAction(string name, bool notMatched, DateTime start, DateTime end, string notMatchedLabel)
            : this(notMatched ? notMatchedLabel : name, start, end, null!) => NotMatched = notMatched;

        /// <summary>
        /// Set in the constructor body after chaining, so it keeps the original flag even though
        /// the name was replaced.
        /// </summary>
        public bool NotMatched { get; init; }
    }

    // Consecutive not-matched actions merge into one step spanning them.
    private static List<TraceAction> MapActions(List<TraceAction> actions) =>
        actions.Aggregate(new List<TraceAction>(), (list, a) =>
        {
            // Unmatched steps at 9:00–9:05 and 9:05–9:10 followed by a matched step at 9:10–9:20
            // give [9:00–9:10 unmatched, 9:10–9:20 matched]. The merged step keeps the first
            // step's start, and a matched step in between ends the run.
            if (a.NotMatched && list.Count > 0 && list[^1].NotMatched) list[^1] = list[^1] with { End = a.End };
            else list.Add(a);
            return list;
        });
}

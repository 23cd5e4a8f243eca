/*
 * Builds an RPA script file from recorded user events and returns it as serialized XML bytes.
 * Events come either from a project log, keeping only those the log lists and has not hidden, or
 * from a raw task record by `LogId` with no filtering. They are copied into `BaseUserEvent`
 * objects, given localized action names, passed to `ScriptBuilder` and serialized with
 * `XmlSerializer`. A successful export is recorded in the security audit log before the bytes are
 * returned.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using WelveLia.Domain.Core.Audit.Enums;
using WelveLia.Domain.TaskRecorder.Entities;
using WelveLia.InputModels.TaskRecorder;
using WelveLia.Models.Audit;
using WelveLia.Resources;
using WelveLia.RpaTools;
using WelveLia.RpaTools.Defenition;
using WelveLia.Services.Interfaces.Audit;
using WelveLia.Services.TaskMining.Interfaces;
using WelveLia.Shared.TaskMining;
using System.Xml.Serialization;

namespace WelveLia.Services.TaskMining
{
    public partial class TaskRecorderExportService : ITaskRecorderExportService
    {
        #region Methods

        public async Task<byte[]> GenerateTaskRecordRpaScript(GenerateRpaScriptRequest scriptRequest)
        {
            // Starts empty, so a missing project log or record yields a script with no events
            // instead of a null reference.
            IEnumerable<UserEvent> userEvents = new List<UserEvent>();

            // --- Исключаем события, успешно удаленные из лога проекта ---
            if (scriptRequest.ProjectLogId != null)
            {
                var projectLog = await _dbContext.TaskRecorderProjectLogs
                    .Include(l => l.LogEvents)
                    .FirstOrDefaultAsync(l => l.Id == scriptRequest.ProjectLogId);

                if (projectLog != null)
                {
                    // Events the user hid in the project log; they are excluded from the filtered
                    // include below.
                    var ignoredEventIds = projectLog.LogEvents
                        .Where(e => e.IsHidden)
                        .Select(e => e.EventId)
                        .ToList();

                    // Every event the project log references; a record event not listed here is
                    // also left out, so the log defines the visible subset.
                    var projectLogEventIds = projectLog.LogEvents
                        .Select(e => e.EventId)
                        .ToList();

                    // --- Обновляем запрос: фильтруем UserEvents, исключая скрытые ---
                    var record = await _dbContext.UserTaskRecords
                        .Include(t => t.UserEvents.Where(e => !ignoredEventIds.Contains(e.Id) && projectLogEventIds.Contains(e.Id)))
                        .FirstOrDefaultAsync(t => t.Id == projectLog.SourceRecordId);

                    // --- Если нашли UserTaskRecord, берем его события (с учетом скрытия) ---
                    if (record != null)
                    {
                        // UserEvents теперь содержит только видимые события
                        userEvents = record.UserEvents;
                    }
                }
            }
            else
            {
                // --- Старый запрос для случая без ProjectLogId (без фильтрации) ---
                var record = await _dbContext.UserTaskRecords
                    .Include(t => t.UserEvents)
                    .FirstOrDefaultAsync(t => t.Id == scriptRequest.LogId);

                // A `LogId` that matches no record leaves the event list empty.
                if (record != null)
                {
                    userEvents = record.UserEvents;
                }
            }

            // Copies only the fields the script builder takes, so the EF entities are not handed
            // to it.
            var records = userEvents
                .Select(e => new BaseUserEvent
                {
                    EventTime = e.EventTime,
                    EventType = e.EventType,
                    ProcessName = e.ProcessName,
                    ControlType = e.ControlType,
                    ControlContent = e.ControlContent,
                    XPath = e.XPath,
                    X = e.X,
                    Y = e.Y
                })
                .ToList();

            // `AddDelay` from the request is the only generation option passed on.
            var args = new GenerationActionsArgs()
            {
                AddDelay = scriptRequest.AddDelay
            };

            // Keys name action kinds and values are localized labels; most are prefixes ending in
            // a space, while "Delay" is a format string with a `{0}` placeholder.
            var nameDict = new Dictionary<string, string>()
            {
                ["LeftClick"] = _localizer["Левый клик по "],
                ["TypeInto"] = _localizer["Ввод текста "],
                ["RightClick"] = _localizer["Правый клик по "],
                ["LeftDblClick"] = _localizer["Левый двойной клик по "],
                ["Delay"] = _localizer["Ожидание элемента \"{0}\""]
            };

            // The request's file name becomes the script name.
            var script = new ScriptBuilder()
                .WithName(scriptRequest.FileName)
                .WithUserEvents(records, args, nameDict)
                .Build();

            var serializer = new XmlSerializer(typeof(Script));

            using var ms = new MemoryStream();
            await using (var writer = new StreamWriter(ms))
            {
                serializer.Serialize(writer, script);

                // Runs only after serialization finishes without throwing, so a failed export
                // leaves no success entry.
                await _securityAuditService.LogInfo(new SecurityLogArguments<LoggableAction>
                {
                    Action = LoggableAction.Export,
                    ActionResult = AuditOperationResult.Success,
                    Resource = "TaskRecorderProjectLog",
                    ResourceId = scriptRequest.ProjectLogId.ToString(),
                    Message = "Exporting EVVIVIO RPA script from log in project",
                });

                // Returns a copy of the stream's bytes.
                return ms.ToArray();
            }
        }

        #endregion
    }
}

using FluentValidation;
using ICSharpCode.SharpZipLib.Core;
using ICSharpCode.SharpZipLib.Zip;
using MapsterMapper;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using WelveLia.Application.Common.Caching;
using WelveLia.Application.DTOs.TaskRecorder;
using WelveLia.Application.Exceptions;
using WelveLia.Application.Interfaces.Core.Utilits;
using WelveLia.Domain.TaskRecorder.Entities;
using WelveLia.Domain.TaskRecorder.Entities.Calendar;
using WelveLia.Domain.TaskRecorder.Enums;
using WelveLia.Helpers;
using WelveLia.Hubs;
using WelveLia.Infrastructure.Clickhouse.Repositories;
using WelveLia.InputModels.TaskRecorder;
using WelveLia.Models;
using WelveLia.Services.Interfaces;
using WelveLia.Services.Interfaces.Audit;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.Services.Interfaces.Core.Licensing;
using WelveLia.Services.TaskMining.Interfaces;
using WelveLia.TaskMining.Persistence;
using WelveLia.ViewModels;
using WelveLia.ViewModels.TaskRecorder;
using System.Net;
using WelveLia.Application.Interfaces.DataSets;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Application.Interfaces.Core.Security;

namespace WelveLia.Services.TaskMining
{
    public partial class TaskRecorderService : ITaskRecorderService
    {
        private PSDatabaseContext ryo;
        private TaskMiningDbContext ryp;
        private ITMLicensesService ryq;
        private IHubContext<TaskRecorderHub> ryr;
        private TaskRecordersResolver rys;
        private IConfiguration ryt;
        private IDateTimeProvider ryu;
        private ICacheService ryv;
        private ISecurityAuditService ryw;
        private IMapper ryx;
        private INotificationService ryy;
        private IClickhouseTransferService ryz;
        private IDataSetQueryFacade rza;
        private IGrayLogRepository rzb;
        private IAccessEvaluationService rzc;
        // the names the other pieces of this class give the same dependencies
        private PSDatabaseContext _context => ryo;
        private PSDatabaseContext _dbContext => ryo;
        private PSDatabaseContext dbContext => ryo;
        private PSDatabaseContext context => ryo;
        private ISecurityAuditService _securityAuditService => ryw;
        private ISecurityAuditService _securityLogService => ryw;
        private ISecurityAuditService securityAuditService => ryw;
        private IClickhouseTransferService _taskMiningAccessService => ryz;
        private IClickhouseTransferService _jobScheduler => ryz;
        private IClickhouseTransferService prodSystemService => ryz;
        private TaskRecordersResolver _recordersService => rys;
        private TaskRecordersResolver recordersResolver => rys;
        private IHubContext<TaskRecorderHub> _notificationHubContext => ryr;
        private IHubContext<TaskRecorderHub> recorderHub => ryr;
        private INotificationService _notificationService => ryy;
        private INotificationService notificationService => ryy;
        private IDateTimeProvider _dateTimeProvider => ryu;
        private IDateTimeProvider _time => ryu;
        private IAccessEvaluationService _accessRuleResourceIdsService => rzc;
        private IAccessEvaluationService accessEvaluationService => rzc;
        private IMapper _mapper => ryx;
        private IConfiguration _config => ryt;
        private IGrayLogRepository _sqliteMetadataService => rzb;
    
        public TaskRecorderService(
            PSDatabaseContext dbContextInstance, 
            TaskMiningDbContext tmDbContext, 
            ITMLicensesService licensesService,
            IHubContext<TaskRecorderHub> hubContext,
            TaskRecordersResolver resolver,
            IConfiguration config,
            IDateTimeProvider timeProvider,
            ICacheService cache,
            ISecurityAuditService securityAuditService,
            IMapper mapper,
            INotificationService notificationService,
            IClickhouseTransferService clickhouseTransferService,
            IDataSetQueryFacade dataSetQueryFacade,
            IGrayLogRepository grayLogRepository,
            IAccessEvaluationService accessEvaluationService)
        {
            ryo = dbContextInstance;
            ryp = tmDbContext;
            ryq = licensesService;
            ryr = hubContext;
            rys = resolver;
            ryt = config;
            ryu = timeProvider;
            ryv = cache;
            ryw = securityAuditService;
            ryx = mapper;
            ryy = notificationService;
            ryz = clickhouseTransferService;

            rza = dataSetQueryFacade;
            rzb = grayLogRepository;
            rzc = accessEvaluationService;
        }

        /// <summary>
        /// Counts the recorders visible to the user after access rules and the optional filters,
        /// and sums the latest status counters over the same set. Filters combine with AND, and a
        /// null filter applies none of them.
        /// </summary>
        public async Task<TaskRecorderListResult<TaskRecorder>> GetRecorders(UserDto user, TaskRecorderFilter? filter = null, CancellationToken ct = default)
        {
            // The value passed in is null when the user has no TaskRecorders security entry.
            var secAccessSettings = TaskRecorderSecurityHelper.GetSecurityAccessSettingsFrom(user.SecuritySettings.FirstOrDefault(t => t.SecureEntityName == SecureEntityNames.TaskRecorders)?.SecuritySettingValue);

            var query = ryo.TaskRecorders
                .AsNoTracking() // используем асинхронный вариант (AsNoTracking + ToListAsync) для минимизации накладок в памяти
                .Where(x => x.IsDeleted == false);

            if (secAccessSettings.AccessType != SecurityAccessType.Full)
            {
                // Fetched only for non-full access. A recorder then stays in the query only if the
                // helper accepts its department, position or employee link against these values.
                var allowedRecorderIds = await rzc.GetAvailableEntityAttributesAsStringAsync (
                    user.Id,
                    TaskRecorderSecurityHelper.AccessSettingAttrs,
                    user.SecuritySettings.FirstOrDefault(t => t.SecureEntityName == SecureEntityNames.TaskRecorders)?.SecuritySettingValue);

                query = query
                    .Where(x => TaskRecorderSecurityHelper.OhsLinkFilterAllow(secAccessSettings,
                        x.LinkedToOhsDepartmentId,
                        x.LinkedToOhsPositionId,
                        x.LinkedToOhsEmployeeId,
                        allowedRecorderIds));
            }

            // ---- Применяем фильтры (если они заполнены) ----
            if (filter != null)
            {
                if (filter.Department != null)
                {
                    // A null list skips this filter. A non-null empty list matches no recorder,
                    // because Contains is then always false. The same holds for Position and
                    // RecorderVersion.
                    query = query.Where(x => filter.Department.Contains(x.Department!));
                }

                if (filter.Position != null)
                {
                    query = query.Where(x => filter.Position.Contains(x.Position!));
                }

                if (filter.RecorderVersion != null)
                {
                    query = query.Where(x => filter.RecorderVersion.Contains(x.Version));
                }

                if (filter.LightRecorderLicensed != null)
                {
                    query = query.Where(x => x.IsLightRecorderLicensed == filter.LightRecorderLicensed);
                }

                if (filter.DarkRecorderLicensed != null)
                {
                    query = query.Where(x => x.IsDarkRecorderLicensed == filter.DarkRecorderLicensed);
                }

                if (filter.DarkRecorderEnabled != null)
                {
                    query = query.Where(x => x.IsDarkRecorderEnabled == filter.DarkRecorderEnabled);
                }

                if (string.IsNullOrWhiteSpace(filter.Breadcrumb) == false)
                {
                    // A blank breadcrumb skips this step. Otherwise only recorders whose ids
                    // resolve from the breadcrumb remain.
                    var recordersIdsWithReportAccess = await GetRecordersIdsBy(filter.Breadcrumb, filter.IncludeDownstreamReports);
                    query = query.Where(x => recordersIdsWithReportAccess.Contains(x.Id));

                    if (filter.IncludeDownstreamReports == false)
                    {
                        query = query.OrderBy(x => x.Name);
                    }
                }

                if (filter.Status != null)
                {
                    // Only final status rows count. A recorder matches when any of its final rows
                    // has a requested status, and matching non-final rows are ignored.
                    query = query.Where(x => x.Status.Any(s => filter.Status.Contains(s.Status) && s.IsFinalStatus == true));
                }

                if (filter.HasDataIssues != null)
                {
                    // Every value other than "noIssues" selects recorders that do have data
                    // issues.
                    if (filter.HasDataIssues == "noIssues")
                    {
                        query = query.Where(x => x.HasDataIssues == false);
                    }
                    else
                    {
                        query = query.Where(x => x.HasDataIssues == true);
                    }
                }

                // Фильтр по дате создания
                if (filter.CreationStart.HasValue)
                {
                    // Both creation bounds are inclusive, and either one may be given alone.
                    query = query.Where(x => x.CreationTime >= filter.CreationStart.Value);
                }
                if (filter.CreationEnd.HasValue)
                {
                    query = query.Where(x => x.CreationTime <= filter.CreationEnd.Value);
                }

                // Фильтр по времени последнего контакта
                if (filter.LastSeenRange != default)
                {
                    // Either end of the last-seen range may be open. Both bounds are inclusive.
                    if (filter.LastSeenRange.Start.HasValue)
                    {
                        query = query.Where(x => x.LastSeen >= filter.LastSeenRange.Start.Value);
                    }
                    if (filter.LastSeenRange.End.HasValue)
                    {
                        query = query.Where(x => x.LastSeen <= filter.LastSeenRange.End.Value);
                    }
                }
            }

            // Counted after every filter, so this total and the status sum below describe the same
            // set.
            int totalItems = await query.CountAsync(ct);
            // For each of InProgress, Error and Warning only the most recently updated totals row
            // among the filtered recorders is kept, and their Count values are summed. Example:
            // Error rows with counts 3 (10:00) and 5 (10:05) plus one Warning row with count 2
            // give 5 + 2 = 7.
            int statusesTotal = await ryo.TaskRecordersStatusesTotals
                .AsNoTracking()
                .Join(
                    query,
                    status => status.RecorderId,
                    recorder => recorder.Id,
                    (status, recorder) => status)
                .Where(x => x.Status == TaskRecorderStatus.InProgress || x.Status == TaskRecorderStatus.Error || x.Status == TaskRecorderStatus.Warning)
                .GroupBy(x => x.Status)
                .Select(x => x.OrderByDescending(d => d.Updated).First())
                .SumAsync(x => x.Count, ct);

            return new TaskRecorderListResult<TaskRecorder>
                (Total: totalItems, TotalStatuses: statusesTotal);
        }

        /// <summary>
        /// Returns soft-deleted recorders ordered by Id. IgnoreQueryFilters keeps any global filter
        /// on the set from hiding them.
        /// </summary>
        public async Task<TaskRecorder[]> GetHiddenRecorders()
        {
            return await ryo.TaskRecorders
                .Where(x => x.IsDeleted == true)
                .IgnoreQueryFilters()
                .OrderBy(x => x.Id)
                .ToArrayAsync();
        }

        /// <summary>
        /// Получить список версий рекордеров
        /// </summary>
        public async Task<List<string>> GetRecordersVersions()
        {
            // Versions come only from non-deleted recorders, with duplicates removed in the
            // database.
            var res = await ryo.TaskRecorders
                .Where(x => x.IsDeleted == false)
                .Select(x => x.Version)
                .Distinct()
                .ToListAsync();

            // Strings that System.Version cannot parse are dropped. The rest are sorted
            // numerically with the newest first, so "10.0" comes before "9.5".
            return res
                .Where(v => Version.TryParse(v, out _))
                .OrderByDescending(v => Version.Parse(v))
                .ToList();
        }

        /// <summary>
        /// Throws NotFoundException for an unknown GuidIdentifier. Only schedules with no ValidTo
        /// are loaded, so the current schedule is an open-ended one.
        /// </summary>
        public async Task<TaskRecorderDetailsDto> GetRecorderDetails(Guid id)
        {
            TaskRecorder taskRecorder = await ryo.TaskRecorders
                .Include(t => t.DataCollectionRules)
                .Include(x => x.Schedules.Where(s => s.ValidTo == null))
                .Include(x => x.Absences)
                .AsNoTracking()
                .FirstOrDefaultAsync(x => x.GuidIdentifier == id)
                ?? throw new NotFoundException($"Recorder not found");

            // Null when no open schedule exists. The time fields then receive null and the weekend
            // list is empty.
            var currentSchedule = taskRecorder.Schedules.FirstOrDefault();

            // Vacation End is shown one day earlier, so a stored 1st–15th appears as 1st–14th.
            // Other absences are shown unshifted.
            return new TaskRecorderDetailsDto
            {
                Id = taskRecorder.Id,
                GuidIdentifier = taskRecorder.GuidIdentifier,
                LinkedToMonitorId = taskRecorder.LinkedToMonitorId,
                Name = taskRecorder.Name,
                Description = taskRecorder.Description,
                Status = taskRecorder.Status,
                CreationTime = taskRecorder.CreationTime,
                LastSeen = taskRecorder.LastSeen,
                HasDataIssues = taskRecorder.HasDataIssues,
                Department = taskRecorder.Department,
                Position = taskRecorder.Position,
                IsDarkRecorder = taskRecorder.IsDarkRecorderEnabled,
                IsTickModeEnabled = taskRecorder.IsTickModeEnabled,
                LastActivityDarkAt = taskRecorder.LastActivityDarkAt,
                LastActivityTickAt = taskRecorder.LastActivityTickAt,
                LightRecorderLicensed = taskRecorder.IsLightRecorderLicensedAndEnabled,
                DarkRecorderLicensed = taskRecorder.IsDarkRecorderLicensed,
                ScreenshotEnabled = taskRecorder.DataCollectionRules.Any(r =>
                        r.Mode == TaskRecorderMode.Light && r.Screenshot),
                RecorderTimeZone = taskRecorder.RecorderTimeZone,
                WorkStart = ScheduleTimeHelper.FormatUtcTime(currentSchedule?.WorkStart),
                WorkEnd = ScheduleTimeHelper.FormatUtcTime(currentSchedule?.WorkEnd),
                BreakStart = ScheduleTimeHelper.FormatUtcTime(currentSchedule?.BreakStart),
                BreakEnd = ScheduleTimeHelper.FormatUtcTime(currentSchedule?.BreakEnd),
                WeekendDays = currentSchedule?.Weekends ?? [],
                Vacations = taskRecorder.Absences
                    .Where(a => a.AbsenceType == AbsenceType.Vacation)
                    .OrderBy(a => a.Start)
                    .Select(a => new AbsencePeriodDto(
                        a.Id,
                        a.Start,
                        a.End.AddDays(-1), // для календаря удобнее end включая последний день выходного
                        a.Name,
                        a.IsProductive))
                    .ToList(),
                OtherAbsences = taskRecorder.Absences
                    .Where(a => a.AbsenceType == AbsenceType.Absence)
                    .OrderBy(a => a.Start)
                    .Select(a => new AbsencePeriodDto(
                        a.Id,
                        a.Start,
                        a.End,
                        a.Name,
                        a.IsProductive))
                    .ToList()
            };
        }

        /// <summary>
        /// Loads the tracked recorder by GuidIdentifier and copies the editable settings onto it.
        /// It then recomputes statuses, saves both contexts and queues delivery to the recorder.
        /// The tracked entity is returned before delivery finishes.
        /// </summary>
        public async Task<TaskRecorder> UpdateRecorder(TaskRecorder taskRecorder)
        {
            var currentRecorder = await ryo.TaskRecorders
                .Include(r => r.DataCollectionRules)
                    .ThenInclude(d => d.ApplicationNames)
                .FirstOrDefaultAsync(x => x.GuidIdentifier == taskRecorder.GuidIdentifier) ?? throw new NotFoundException($"Recorder not found");
            // Taken before any field is overwritten, so it records the old state.
            var oldDetails = ForLog(currentRecorder);

            // The toggle is pushed only when the value actually changes and the stored version
            // parses and is at least 5.0.0. A version string of "5.0" parses with build -1 and
            // compares below 5.0.0, so it is treated like an older recorder and only the stored
            // flag changes.
            if (taskRecorder.IsLogForwardEnabled != currentRecorder.IsLogForwardEnabled
                && Version.TryParse(currentRecorder.Version, out var recorderVersion)
                && recorderVersion >= new Version(5, 0, 0))
            {
                // This goes to the SignalR group named by LinkedToMonitorId before anything is
                // saved. A later save failure does not take it back.
                await ryr.Clients
                    .Groups(currentRecorder.LinkedToMonitorId.ToString())
                    .SendAsync(
                        SignalREvents.SetLogForwardState,
                        new List<string>{currentRecorder.GuidIdentifier.ToString()!},
                        taskRecorder.IsLogForwardEnabled);
                // Queued for the background service with a 1 s delay. This method does not wait
                // for it.
                WsTasksResultsBackgroundHostedService.AddAsync(async () =>
                {
                    await Task.Delay(TimeSpan.FromSeconds(1));
                    
                    var msg = NotificationMessages
                        .LogForwardingToggled(taskRecorder.IsLogForwardEnabled, currentRecorder.Name);
                    await ryr.Clients.Groups(currentRecorder.LinkedToMonitorId.ToString())
                        .SendAsync(SignalREvents.GeneralNotification, new GeneralNotification
                        {
                            Message = msg.Message,
                            Severity = msg.Severity,
                            AppNotificationType = msg.AppNotificationType,
                        }); 
                });
            }
            // Assigned after the comparison above, which needs the old value.
            currentRecorder.IsLogForwardEnabled = taskRecorder.IsLogForwardEnabled;

            #region SNAPSHOTS к событию с описанием информации для исторической записи

            // === 1) DETAILS В ОПИСАНИЕ ПО ПЕРВИЧНЫМ ДАТАМ ===
            var taskRecorderLog = new TaskRecorderLog(){
                EventKey = "TaskRecorderSettingsResaved",
                CreatedAt = DateTime.Now,
                Details = JsonSerializerHelper.Serialize(new
                {
                    recorderId = taskRecorder.GuidIdentifier,
                    UpdatedRecorder = taskRecorder,
                    UpdatedRecorderDetails = ForLog(taskRecorder),
                    OldRecorderState = oldDetails
                })
            };
            // === 2) MESSAGE В БД FROM OLD ===
            taskRecorderLog.Message = $"{taskRecorder.Name} Settings Resaved";

            // ---- Старые ----
            currentRecorder.RecorderTimeZone = taskRecorder.RecorderTimeZone;

            // Only the first incoming schedule is used. With none, the times become null and the
            // weekends empty.
            var schedule = currentRecorder.Schedules.FirstOrDefault();
            if (schedule == null)
            {
                currentRecorder.Schedules.Add(new TaskRecorderSchedule
                {
                    WorkStart = taskRecorder.Schedules.FirstOrDefault()?.WorkStart,
                    WorkEnd = taskRecorder.Schedules.FirstOrDefault()?.WorkEnd,
                    BreakStart = taskRecorder.Schedules.FirstOrDefault()?.BreakStart,
                    BreakEnd = taskRecorder.Schedules.FirstOrDefault()?.BreakEnd,
                    Weekends = taskRecorder.Schedules.FirstOrDefault()?.Weekends ?? Array.Empty<DayOfWeek>(),
                });
            }
            else
            {
                schedule.WorkStart = taskRecorder.Schedules.FirstOrDefault()?.WorkStart;
                schedule.WorkEnd = taskRecorder.Schedules.FirstOrDefault()?.WorkEnd;
                schedule.BreakStart = taskRecorder.Schedules.FirstOrDefault()?.BreakStart;
                schedule.BreakEnd = taskRecorder.Schedules.FirstOrDefault()?.BreakEnd;
                schedule.Weekends = taskRecorder.Schedules.FirstOrDefault()?.Weekends ?? [];
            }

            // ---- Отпуска/выходные ----
            var incomingVacations = taskRecorder.Absences
                .Where(a => a.AbsenceType == AbsenceType.Vacation)
                .ToDictionary(a => a.Id);

            // Incoming vacations are keyed by Id, so duplicate Ids make ToDictionary throw. Stored
            // vacations missing from the input are removed, and the list is materialised first so
            // the removals do not change what is being walked.
            var vacationsToRemove = currentRecorder.Absences
                .Where(a => a.AbsenceType == AbsenceType.Vacation && incomingVacations.ContainsKey(a.Id) == false)
                .ToList();

            foreach (var vacation in vacationsToRemove)
            {
                ryo.TaskRecorderAbsences.Remove(vacation);
            }

            foreach (var vacation in taskRecorder.Absences
                .Where(a => a.AbsenceType == AbsenceType.Vacation))
            {
                var currentVacation = currentRecorder.Absences
                    .FirstOrDefault(a => a.Id == vacation.Id);

                // The lookup matches Id across all absence types. An incoming vacation whose Id
                // belongs to an existing absence of the other type updates that row but keeps its
                // type.
                if (currentVacation == null) // Это новая запись
                {
                    // The incoming entity itself is attached as the new row.
                    currentRecorder.Absences.Add(vacation);
                    continue;
                }

                // Обновляем данные
                currentVacation.Start = vacation.Start;
                // End is stored as received. The details view subtracts one day for vacations, so
                // the stored value is read as an exclusive end.
                currentVacation.End = vacation.End;
                currentVacation.Name = vacation.Name;
                currentVacation.IsProductive = vacation.IsProductive;
            }

            // ---- Другие отсутствия ----
            // массив входящих отсутствий
            var incomingAbsences = taskRecorder.Absences
                .Where(a => a.AbsenceType == AbsenceType.Absence)
                .ToDictionary(a => a.Id);

            // массив отсутствий в БД, которых больше не будет
            var absencesToRemove = currentRecorder.Absences
                .Where(a => a.AbsenceType == AbsenceType.Absence && incomingAbsences.ContainsKey(a.Id) == false)
                .ToList();

            // Same rule as for vacations: stored absences whose Id is not among the incoming ones
            // are removed.
            foreach (var absence in absencesToRemove)
            {
                ryo.TaskRecorderAbsences.Remove(absence);
            }

            // Обновление/добавление по входящим
            foreach (var absence in taskRecorder.Absences
                .Where(a => a.AbsenceType == AbsenceType.Absence))
            {
                var currentAbsence = currentRecorder.Absences
                    .FirstOrDefault(a => a.Id == absence.Id);

                if (currentAbsence == null) // добавление новой записи
                {
                    currentRecorder.Absences.Add(absence);
                    continue;
                }

                // Обновляем данные
                currentAbsence.Start = absence.Start;
                currentAbsence.End = absence.End;
                currentAbsence.Name = absence.Name;
                currentAbsence.IsProductive = absence.IsProductive;
            }

            // ---- Дополнительные данные ----
            currentRecorder.Description = taskRecorder.Description;

            // ---- Data collection rule ----
            var rule = currentRecorder.DataCollectionRules
                .First(r => r.Mode == taskRecorder.DataCollectionRules[0].Mode);

            // Only the first incoming rule is applied, and only to the stored rule with the same
            // Mode. An empty list fails at [0], and a Mode with no stored rule makes First throw.
            rule.DeadWindowEnd              = taskRecorder.DataCollectionRules[0].DeadWindowEnd;
            rule.DeadWindowStart            = taskRecorder.DataCollectionRules[0].DeadWindowStart;
            rule.Excel                      = taskRecorder.DataCollectionRules[0].Excel;
            rule.FilterEnabled              = taskRecorder.DataCollectionRules[0].FilterEnabled;
            rule.FilterExecutionOrder       = taskRecorder.DataCollectionRules[0].FilterExecutionOrder;
            rule.Keystrokes                 = taskRecorder.DataCollectionRules[0].Keystrokes;
            rule.KeystrokesContentException = taskRecorder.DataCollectionRules[0].KeystrokesContentException;
            rule.KeystrokesWhiteList        = taskRecorder.DataCollectionRules[0].KeystrokesWhiteList;
            rule.Logging                    = taskRecorder.DataCollectionRules[0].Logging;
            rule.Messenger                  = taskRecorder.DataCollectionRules[0].Messenger;
            rule.MouseLeft                  = taskRecorder.DataCollectionRules[0].MouseLeft;
            rule.MouseMiddle                = taskRecorder.DataCollectionRules[0].MouseMiddle;
            rule.MouseRight                 = taskRecorder.DataCollectionRules[0].MouseRight;
            rule.Screenshot                 = taskRecorder.DataCollectionRules[0].Screenshot;
            rule.UserMail                   = taskRecorder.DataCollectionRules[0].UserMail;
            rule.Word                       = taskRecorder.DataCollectionRules[0].Word;

            #endregion

            // Применяем правила фильтрации к приложениям
            if (currentRecorder.IsDarkRecorderEnabled == true)
            {
                // Фильтрация по процессам
                oldDetails += $"\napplications: {rule.ApplicationNames.Select(t => t.ApplicationName).StrinJoin("; ")}\n\n";

                var setting = await ryq.GetSettings();

                if (string.IsNullOrWhiteSpace(setting.RecorderWhitelist) == false)
                {
                    // Entries are split on CRLF only, so "a\r\nb" becomes "a;b" while LF-only text
                    // stays a single entry. With an empty whitelist, Xml keeps its previous value.
                    var apps = setting.RecorderWhitelist.Split("\r\n");

                    // The same application list goes into a WL element when the flag is true and
                    // into a BL element otherwise.
                    if (rule.ApplicationsAsWhiteAndBlackList == true) // Если список является белым
                    {
                        rule.Xml = $"<TMOPTIONS><WL>{string.Join(";", apps)}</WL></TMOPTIONS>";
                    }
                    else // Если список является черным 
                    {
                        rule.Xml = $"<TMOPTIONS><BL>{string.Join(";", apps)}</BL></TMOPTIONS>";
                    }
                }
            }

            // Проверка лицензий
            var licensesStatus = await ryq.GetLicensesState();

            // Ставим ошибку, если работает Dark, а лицензии нет
            if (currentRecorder.IsDarkRecorderEnabled == true && licensesStatus.IsDarkRecorderLicensed == false)
            {
                // Added on top of the Active or ToastOff status set below.
                currentRecorder.AddStatus(TaskRecorderStatus.Error, "The tracking software is stopped (2X013). Please contact technical support: support@recorder-vendor.example");
            }

            // Удаление старых сообщений и добавление актуального статуса
            currentRecorder.AddOrUpdateStatus(currentRecorder.IsLightRecorderEnabled
                    ? TaskRecorderStatus.Active
                    : TaskRecorderStatus.ToastOff, TaskRecorderStatus.Active, TaskRecorderStatus.ToastOff);

            try
            {
                currentRecorder.IsTickModeEnabled = taskRecorder.IsTickModeEnabled;

                // The two contexts are saved one after the other. If the second save throws, the
                // changes from the first remain.
                await ryo.SaveChangesAsync();
                await ryp.SaveChangesAsync();

            }
            catch (DbUpdateConcurrencyException ex)
            {
                // Only a concurrency conflict from either save becomes BadRequestException. Other
                // exceptions propagate unchanged.
                throw new BadRequestException("Update conflict: the resource was modified by another user", ex);
            }

            // step 2: Assinck sending to recorder and redirrect monitor
            WsTasksResultsBackgroundHostedService.AddAsync(async () =>
            {
                // Runs after the save. Any status other than OK or NotFound throws inside the
                // background work, not to the caller. NotFound only appends to the log details.
                using var responseMessage = await rys
                    .SendToAppNameInstance([taskRecorder.GuidIdentifier.ToString()!], taskRecorder)
                    .ConfigureAwait(false);

                if (responseMessage.StatusCode is not (HttpStatusCode.OK or HttpStatusCode.NotFound))
                {
                    throw new InvalidOperationException($"Settings delivery to recorder failed [StatusCode = {(int)responseMessage.StatusCode}].");
                }

                if (responseMessage.StatusCode is HttpStatusCode.NotFound)
                {
                    taskRecorderLog.Details += $"\n\nstatus: NotFound";
                }
            });

            return currentRecorder;
        }

        /// <summary>
        /// Редактирование записи статуса рекордеров
        /// </summary>
        public async Task<List<TaskRecorder>> BatchUpdateRecorders(BatchUpdateTaskRecordersInput input)
        {
            // Each recorder is updated and saved by its own UpdateRecorder call. A failure drops
            // that recorder from the result and the loop goes on, so the result keeps the input
            // order but may be shorter.
            var result = new List<TaskRecorder>();

            foreach (var item in input.Recorders)
            {
                try
                {
                    var res = await UpdateRecorder(item);
                    result.Add(res);
                }
                catch (Exception)
                {
                    // пропускаем запись с ошибкой
                    continue;
                }
            }

            return result;
        }

        /// <summary>
        /// Связь непривязанного записчика с корневым элементом OHS-структуры
        /// </summary>
        public async Task<TaskRecorder> LinkTaskRecorderToOhsAsync(LinkTaskRecorderToOhsRequest request, Guid UserId, CancellationToken cancellationToken = default)
        {
            try
            {
                var taskRecorder = await ryo.TaskRecorders
                    .Include(x => x.LinkedToOhsDepartment)
                    .Include(x => x.LinkedToOhsPosition)
                    .Include(x => x.LinkedToOhsEmployee)
                    .FirstOrDefaultAsync(t => t.GuidIdentifier == request.RecorderIdentifier, cancellationToken)
                    ?? throw new NotFoundException($"Recorder not found");
                // Exactly one "org_elm_id" attribute is required, or Single throws.
                string departmentId = request.Candidate.Attributes.Single(t => t.Key == "org_elm_id").Value;
                // The "org_elm_ds_id" value must be Guid text, or Guid.Parse throws
                // FormatException.
                var dataSetId = Guid.Parse(request.Candidate.Attributes.Single(x => x.Key == "org_elm_ds_id").Value);
                // Relinking to the same department refreshes only the name, time and employee and
                // position ids. No OHS element is looked up and no refresh is pushed.
                if (taskRecorder.LinkedToOhsDepartmentId == departmentId)
                {
                    taskRecorder.Department = request.Candidate.Attributes.Single(t => t.Key == "org_elm_value").Value;
                    taskRecorder.LinkedToOhsDateTime = DateTime.Now;
                    taskRecorder.LinkedToOhsEmployeeId = null;
                    taskRecorder.LinkedToOhsPositionId = null;
                    // Employee is read only when there are more than 3 attributes and position
                    // only when there are more than 4. In those cases the key must appear exactly
                    // once or Single throws. So 3 attributes link only the department, 4 also need
                    // "employee", and 5 also need "position".
                    if(request.Candidate.Attributes.Count > 3 && request.Candidate.Attributes.Single(t => t.Key == "employee") is KeyValuePair<string, string> employeeCandidateAttribute)                    
                    {
                        taskRecorder.LinkedToOhsEmployeeId = employeeCandidateAttribute.Value;
                    }
                    if(request.Candidate.Attributes.Count > 4 && request.Candidate.Attributes.Single(t => t.Key == "position") is KeyValuePair<string, string> positionCandidateAttribute)
                    { taskRecorder.LinkedToOhsPositionId = positionCandidateAttribute.Value; }
                    await ryo.SaveChangesAsync(cancellationToken);
                    return taskRecorder;
                }
                // Looks for another recorder on the same department whose position and employee
                // ids match by flag. A flag that is off requires null, and a flag that is on
                // compares with this recorder's current ids, not with the candidate's.
                var records_assigned_to_ohs_department = await ryo.TaskRecorders
                    .FirstOrDefaultAsync(x => departmentId == x.LinkedToOhsDepartmentId
                    && ((!request.WithPosition && x.LinkedToOhsPositionId == null) 
                        || (request.WithPosition && x.LinkedToOhsPositionId == taskRecorder.LinkedToOhsPositionId))
                    && ((!request.WithEmployee && x.LinkedToOhsEmployeeId == null) 
                        || (request.WithEmployee && x.LinkedToOhsEmployeeId == taskRecorder.LinkedToOhsEmployeeId))
                    , cancellationToken);
                // Если есть записи, связанные с этим департаментом, то просто таске связываем. В дальнейшем они будут обработаны ConnectOrgStructure
                if (records_assigned_to_ohs_department != null)
                {
                    // Обновление и в метод улетит ws
                    var logOtherDept = new TaskRecorderLog(){
                        EventKey = "TaskRecorderSetDepartment",
                        Message = $"Set {taskRecorder.Name} department from OHS link", 
                        CreatedAt = DateTime.Now,
                        Details = JsonSerializerHelper.Serialize(new
                        {
                            recorderId = taskRecorder.GuidIdentifier,
                            oldDepartmentId = taskRecorder.LinkedToOhsDepartmentId,
                            oldPositionId = taskRecorder.LinkedToOhsPositionId,
                            oldEmployeeId = taskRecorder.LinkedToOhsEmployeeId,
                            newDepartmentId = records_assigned_to_ohs_department.LinkedToOhsDepartmentId,
                            newPositionId = records_assigned_to_ohs_department.LinkedToOhsPositionId,
                            newEmployeeId = records_assigned_to_ohs_department.LinkedToOhsEmployeeId
                        })};
                    // No refresh push is queued on this path, unlike the branch below.
                    taskRecorder.From(records_assigned_to_ohs_department);
                    taskRecorder.LinkedToOhsDateTime = DateTime.Now;
                    taskRecorder.Department = records_assigned_to_ohs_department.Department; // чтобы сразу обновилось название
                    taskRecorder.Position = records_assigned_to_ohs_department.Position; // чтобы сразу обновилось название
                    taskRecorder.LinkedToOhsEmployee = records_assigned_to_ohs_department.LinkedToOhsEmployee;
                    taskRecorder.LinkedToOhsPosition = records_assigned_to_ohs_department.LinkedToOhsPosition;
                    taskRecorder.LinkedToOhsDepartment = records_assigned_to_ohs_department.LinkedToOhsDepartment;  // чтобы сразу обновилось название
                    await ryo.SaveChangesAsync(cancellationToken);
                } // Привязка без последующей связи
                else
                {
                    var logOtherDept = new TaskRecorderLog(){
                        EventKey = "TaskRecorderSetDepartment",
                        Message = $"Set {taskRecorder.Name} department from OHS link", 
                        CreatedAt = DateTime.Now,
                        Details = JsonSerializerHelper.Serialize(new
                        {
                            recorderId = taskRecorder.GuidIdentifier,
                            departmentId,
                            departmentValue = request.Candidate.Attributes.Single(t => t.Key == "org_elm_value").Value,
                            userId = UserId,
                            oldId = taskRecorder.LinkedToOhsDepartmentId
                        })
                    };                    
  
                    taskRecorder.LinkedToOhsEmployeeId = null;
                    taskRecorder.LinkedToOhsPositionId = null;
                    if(request.Candidate.Attributes.Count > 3 && request.Candidate.Attributes.Single(t => t.Key == "employee") is KeyValuePair<string, string> employeeCandidateAttribute)                    
                    {
                        // An unknown employee or position id leaves that link null here without an
                        // error, unlike the batch path, which throws.
                        var employee = await ryo.OhsStructElements.FirstOrDefaultAsync(t => t.Id == employeeCandidateAttribute.Value, cancellationToken);
                        taskRecorder.LinkedToOhsEmployee = employee;
                        taskRecorder.LinkedToOhsEmployeeId = employee?.Id;
                        logOtherDept.Details += $"\nemployeeId: {employee?.Id}";
                        logOtherDept.Details += $"employeeValue: {employee?.Value}";
                    }
                    if(request.Candidate.Attributes.Count > 4 && request.Candidate.Attributes.Single(t => t.Key == "position") is KeyValuePair<string, string> positionCandidateAttribute)
                    { 
                        var position = await ryo.OhsStructElements.FirstOrDefaultAsync(t => t.Id == positionCandidateAttribute.Value, cancellationToken); 
                        taskRecorder.LinkedToOhsPosition = position;
                        taskRecorder.LinkedToOhsPositionId = position?.Id;
                        logOtherDept.Details += $"\npositionId: {position?.Id}";
                        logOtherDept.Details += $"\npositionValue: {position?.Value}";
                    }


                    taskRecorder.Department = request.Candidate.Attributes.Single(t => t.Key == "org_elm_value").Value;
                    // Null when no position attribute was given.
                    taskRecorder.Position = taskRecorder.LinkedToOhsPosition?.Value;

                    // Когда передаём с 4х сталкера и список департаментов пуст, 
                    // мы перезаписываем данные стуртуры для записей,
                    // поэтому при обновлении мы не должны обновлять LinkedToOhsDepartmentId
                    taskRecorder.LinkedToOhsDateTime = DateTime.Now;
                    // FirstAsync throws when the department id is absent. That happens before the
                    // save, so none of the link changes made above are stored.
                    taskRecorder.LinkedToOhsDepartment = await ryo.OhsStructElements.FirstAsync(t => t.Id == departmentId, cancellationToken);

                    await ryo.SaveChangesAsync(cancellationToken);
                    // The page refresh is queued only after the save, with a 1 s delay, for the
                    // recorder's monitor group.
                    WsTasksResultsBackgroundHostedService.AddAsync(async () =>
                    {
                        await Task.Delay(TimeSpan.FromSeconds(1));

                        await ryr.Clients.Groups(taskRecorder.LinkedToMonitorId.ToString())
                            .SendAsync(RefreshDetailsPage, taskRecorder.GuidIdentifier.ToString());
                    });
                    logOtherDept.Details += $"\n taskRecorder.Department: {taskRecorder.Department}\n taskRecorder.LinkedToOhsEmployeeId: {taskRecorder.LinkedToOhsEmployeeId}\n taskRecorder.LinkedToOhsPositionId: {taskRecorder.LinkedToOhsPositionId}\n taskRecorder.LinkedToOhsDepartmentId: {taskRecorder.LinkedToOhsDepartmentId}";
                }
                    return taskRecorder;
            }
            catch (Exception ex)
            {
                throw;
            }
        }

        /// <summary>
        /// All recorders are loaded, keyed by Guid.ToString(), which gives lowercase hyphenated
        /// text. Candidate identifiers must match that text exactly, and any that do not are
        /// skipped silently.
        /// </summary>
        public async Task<List<TaskRecorder>> BatchLinkTaskRecordersToOhsDepartmentAsync(LinkTaskRecordersToOhsDepartmentRequest request, Guid UserId, CancellationToken ct = default)
        {
            // Предварительно получаем все связанные записи
            var recorders = await ryo.TaskRecorders
                .Include(x => x.LinkedToOhsPosition)
                .Include(x => x.LinkedToOhsEmployee)
                .Include(x => x.LinkedToOhsDepartment)
                .Include(x => x.Absences)
                .ToDictionaryAsync(x => x.GuidIdentifier.ToString(), ct);

            var response = new List<TaskRecorder>();

            // Empty candidate lists are rejected, but only after the recorders above have been
            // loaded.
            if (request.Candidates.Count == 0) throw new BadRequestException("Empty candidates list");

            foreach (var candidate in request.Candidates)
            {
                if (recorders.TryGetValue(candidate.RecorderIdentifier, out TaskRecorder? taskRecorder))
                {
                    // Each candidate is saved on its own, so earlier candidates stay saved if a
                    // later one fails.
                    try // try для записей, поскольку пачка связи завязана на целый список
                    {   // а нам нужно, чтобы рекордеры не блокировали себя

                        string departmentId = candidate.Candidate.Attributes.Single(x => x.Key == "org_elm_id").Value;
                        taskRecorder.Department = candidate.Candidate.Attributes.Single(t => t.Key == "org_elm_value").Value;
                        taskRecorder.LinkedToOhsEmployee = null;
                        taskRecorder.LinkedToOhsEmployeeId = null;
                        taskRecorder.LinkedToOhsPosition = null;
                        taskRecorder.LinkedToOhsPositionId = null;
                        if(candidate.Candidate.Attributes.Count > 3 && candidate.Candidate.Attributes.Single(t => t.Key == "employee") is KeyValuePair<string, string> employeeCandidateAttribute)
                        {
                            // A missing employee or position element throws BadRequestException,
                            // which the catch below handles.
                            var emp = await ryo.OhsStructElements.FirstOrDefaultAsync(t => t.Id == employeeCandidateAttribute.Value, ct) ?? throw new BadRequestException($"OHS structure data for an employee with ID {employeeCandidateAttribute.Value} not exist");
                            taskRecorder.LinkedToOhsEmployee = emp;
                            taskRecorder.LinkedToOhsEmployeeId = emp?.Id;
                        }
                        if (candidate.Candidate.Attributes.Count > 4 && candidate.Candidate.Attributes.Single(t => t.Key == "position") is KeyValuePair<string, string> positionCandidateAttribute)
                        {
                            var pos = await ryo.OhsStructElements.FirstOrDefaultAsync(t => t.Id == positionCandidateAttribute.Value, ct) ?? throw new BadRequestException($"OHS structure data for an position with ID {positionCandidateAttribute.Value} not exist");
                            taskRecorder.LinkedToOhsPosition = pos;
                            taskRecorder.LinkedToOhsPositionId = pos?.Id;
                        }
                        taskRecorder.Position = taskRecorder.LinkedToOhsPosition?.Value;
                        taskRecorder.LinkedToOhsDateTime = DateTime.Now;

                        // Когда передаём с 4х сталкера и список департаментов пуст, 
                        // мы перезаписываем данные стуртуры для записей,
                        // поэтому при обновлении мы не должны обновлять LinkedToOhsDepartmentId
                        await ryo.SaveChangesAsync(ct);

                        // Awaited directly for each candidate, with no delay, unlike the
                        // single-link path.
                        await ryr.Clients.Groups(taskRecorder.LinkedToMonitorId.ToString())
                            .SendAsync(RefreshDetailsPage, taskRecorder.GuidIdentifier.ToString(), ct);
                        response.Add(taskRecorder);                      
                    }
                    catch (Exception ex)
                    {
                        // A failing candidate with exactly two attributes aborts the whole batch
                        // by rethrowing. Candidates saved before it stay saved. Any other failing
                        // candidate is skipped and left out of the response.
                        if (candidate.Candidate.Attributes.Count == 2)
                        {
                            throw;
                        }
                        // Пропускаем запись
                        continue;
                    }
                }
            }
            return response;
        }

        /// <summary>
        /// Отвязка записчиков от OHS-структуры
        /// </summary>
        public async Task<List<TaskRecorder>> UnlinkTaskRecordersFromOhsAsync(UnlinkTaskRecordersFromOhsRequest request, Guid UserId, CancellationToken cancellationToken = default)
        {
            // CandidateRecordersIdentifiers must be non-null. NotFoundException is thrown only
            // when none match, and a partial match unlinks just the recorders found.
            var TaskRecordersRelation = await ryo.TaskRecorders
                .Include(x => x.LinkedToOhsDepartment)
                .Include(x => x.LinkedToOhsPosition)
                .Include(x => x.LinkedToOhsEmployee)
                .Where(t => request.CandidateRecordersIdentifiers!.Contains(t.GuidIdentifier.ToString()))
                .ToDictionaryAsync(t => t.GuidIdentifier.ToString(), cancellationToken);
            if (TaskRecordersRelation.Count == 0) throw new NotFoundException("Task recorders not found");
            var resp = new List<TaskRecorder>();
            foreach(KeyValuePair <string, TaskRecorder> TaskRecorderRelation in TaskRecordersRelation)
            {
                TaskRecorder taskRecorder;
                taskRecorder = TaskRecorderRelation.Value;
                // Old ids are captured before they are cleared so the log details can hold them.
                var oldDepartmentId = taskRecorder.LinkedToOhsDepartmentId;
                var oldPositionId = taskRecorder.LinkedToOhsPositionId;
                var oldEmployeeId = taskRecorder.LinkedToOhsEmployeeId;

                taskRecorder.LinkedToOhsDepartmentId = null;
                taskRecorder.LinkedToOhsDepartment = null;
                taskRecorder.Department = null;

                taskRecorder.LinkedToOhsPositionId = null;
                taskRecorder.LinkedToOhsPosition = null;
                taskRecorder.Position = null;

                taskRecorder.LinkedToOhsEmployeeId = null;
                taskRecorder.LinkedToOhsEmployee = null;
                taskRecorder.LinkedToOhsDateTime = null;
                resp.Add(taskRecorder);
                var unlinkDetails = new TaskRecorderLog(){
                    EventKey = "TaskRecorderOhsUnlink",
                        Message = $"{taskRecorder.Name} has been removed from the Linked to Ohs Structure", 
                        CreatedAt = DateTime.Now,
                        Details = JsonSerializerHelper.Serialize(new
                        {
                            recorderId = taskRecorder.GuidIdentifier,
                            oldDepartmentId,
                            oldPositionId,
                            oldEmployeeId
                        })};

            }
            // One save covers all recorders. Refreshes are queued only after it succeeds.
            await ryo.SaveChangesAsync(cancellationToken);

            foreach (var record in resp)
            {
                WsTasksResultsBackgroundHostedService.AddAsync(async () =>
                {
                    await Task.Delay(TimeSpan.FromSeconds(1));

                    await ryr.Clients.Groups(record.LinkedToMonitorId.ToString())
                        .SendAsync(RefreshDetailsPage, record.GuidIdentifier.ToString(), cancellationToken);
                });
            }
            return resp;
        }

        /// <summary>
        /// Отвязка записчиков от департамента OHS-структуры
        /// </summary>
        public async Task UnlinkRecordersFromOhsDepartmentByIdAsync(string departmentId, Guid UserId)
        {
            // Also matches recorders whose parent department is the given id. With no matches it
            // returns without saving or pushing.
            var recorders = await ryo.TaskRecorders
                .Include(t => t.LinkedToOhsDepartment)
                .Include(t => t.LinkedToOhsPosition)
                .Include(t => t.LinkedToOhsEmployee)
                .Where(t => t.LinkedToOhsDepartmentId == departmentId || t.LinkedToOhsParentDepartmentId == departmentId)
                .ToListAsync();

            if (recorders.Count == 0)
            {
                return;
            }
            var log = new TaskRecorderLog(){
                EventKey = "ClickhouseRecordersUnlink",
                        Message = $"Recorders with departmentId {departmentId} have been unlinked", 
                        CreatedAt = DateTime.Now,
                        Details = ""};

            foreach (var recorder in recorders)
            {
                ClearOhs(recorder);

                log.Details += $"\nrecorderId: {recorder.GuidIdentifier}";
            }

            await ryo.SaveChangesAsync();

            // Distinct sends one message per monitor group, even when several recorders share that
            // group.
            await ryr.Clients.Groups(recorders.Select(t => t.LinkedToMonitorId.ToString()).Distinct().ToArray())
                .SendAsync(RefreshMonitorPage, "recorders-tree");
        }        

        /// <summary>
        /// Отвязка записчиков от должности OHS-структуры
        /// </summary>
        public async Task UnlinkRecordersFromOhsPositionByIdAsync(string positionId, Guid UserId)
        {
            // With no recorders on the position, it returns without saving or pushing.
            var recorders = await ryo.TaskRecorders
                .Include(t => t.LinkedToOhsDepartment)
                .Include(t => t.LinkedToOhsPosition)
                .Include(t => t.LinkedToOhsEmployee)
                .Where(t => t.LinkedToOhsPositionId == positionId)
                .ToListAsync();

            if (recorders.Count == 0)
            {
                return;
            }
            var log = new TaskRecorderLog(){
                EventKey = "ClickhouseRecordersUnlink",
                        Message = $"Recorders with departmentId {positionId} have been unlinked", 
                        CreatedAt = DateTime.Now,
                        Details = ""};

            foreach (var recorder in recorders)
            {
                ClearOhs(recorder);

                log.Details += $"\nrecorderId: {recorder.GuidIdentifier}";
            }

            await ryo.SaveChangesAsync();

            await ryr.Clients.Groups(recorders.Select(t => t.LinkedToMonitorId.ToString()).Distinct().ToArray())
                .SendAsync(RefreshMonitorPage, "recorders-tree");
        }

        /// <summary>
        /// Отвязка записчиков от сотрудника OHS-структуры
        /// </summary>
        public async Task UnlinkRecordersFromOhsEmployeeByIdAsync(string employeeId, Guid UserId)
        {
            // With no recorders on the employee, it returns without saving or pushing.
            var recorders = await ryo.TaskRecorders
                .Include(t => t.LinkedToOhsDepartment)
                .Include(t => t.LinkedToOhsPosition)
                .Include(t => t.LinkedToOhsEmployee)
                .Where(t => t.LinkedToOhsEmployeeId == employeeId)
                .ToListAsync();

            if (recorders.Count == 0)
            {
                return;
            }

            foreach (var recorder in recorders)
            {
                ClearOhs(recorder);
            }

            await ryo.SaveChangesAsync();

            await ryr.Clients.Groups(recorders.Select(t => t.LinkedToMonitorId.ToString()).Distinct().ToArray())
                .SendAsync(RefreshMonitorPage, "recorders-tree");
        }        

        public async Task BreakRecordersLinkToOhs(Guid UserId, string? departmentId = null, string? positionId = null, string? employeeId = null)
        {

            try
            {
                // Only recorders that were linked automatically are affected. Null ids take no
                // part, so with all three null nothing matches.
                var recorders = await ryo.TaskRecorders
                    .Where(t => t.IsAutomaticallyLinkedToOhs == true
                    && ((departmentId != null && t.LinkedToOhsDepartmentId == departmentId)
                    || (positionId != null && t.LinkedToOhsPositionId == positionId)
                    || (employeeId != null && t.LinkedToOhsEmployeeId == employeeId))).ToArrayAsync();

                var recordersIdentifiers = new List<string>();
                foreach (var TaskRecorder in recorders)
                {

                    recordersIdentifiers.Add(TaskRecorder.GuidIdentifier.ToString());

                    TaskRecorder.AutoLinkingTimeToNull();
                    TaskRecorder.IsAutomaticallyLinkedToOhs = false;
                }

                // This is queued before the save below, so the selection update can reach the user
                // even if that save then throws.
                WsTasksResultsBackgroundHostedService.AddAsync(async () =>
                {
                    await ryr.Clients.Users(UserId.ToString()).SendAsync(UpdateTaskRecordersOhsAutoLinkSelection, recordersIdentifiers);
                });

                await ryo.SaveChangesAsync();
            }
            catch (Exception ex)
            {
                throw;
            }
        }

        public async Task UpdateRecordersOhsDepartmentAsync(string departmentId, string departmentValue, Guid UserId, string? oldId = null)
        {
            var log = new TaskRecorderLog(){
                EventKey = "ClickhouseRecordersUpdateDepartment",
                        Message = "Department has been updated", 
                        CreatedAt = DateTime.Now,
                        Details = JsonSerializerHelper.Serialize(new
                        {
                            departmentId,
                            departmentValue,
                            userId = UserId,
                            oldId
                        })};
            // Without oldId only the ClickHouse update below runs. With oldId the old element must
            // exist, or BadRequestException is thrown.
            if (oldId != null)
            {
                // The element and its recorders are read in separate SQL queries.
                var othSub = await ryo.OhsStructElements
                    .Include(t => t.TaskRecorders)
                    .Where(t => t.Id == oldId).AsSplitQuery().FirstOrDefaultAsync() ?? throw new BadRequestException($"OHS struct with id {oldId} not found");
                foreach (var record in othSub.TaskRecorders)
                {
                    log.Details += $"\nrecorderId: {record.GuidIdentifier}";
                    record.LinkedToOhsDepartmentId = null;
                }


                // Отвязка рекордеров при изменении или удалении
                await UnlinkFromOhsObjectsRecursive(othSub);
            }
            await ryz.UpdateRecordersDepartmentAsync(departmentId, departmentValue);
        }

        public async Task UpdateRecordersOhsPositionAsync(string positionId, string positionValue, Guid UserId, string? oldId = null)
        {
            var log = new TaskRecorderLog(){
                EventKey = "ClickhouseRecordersUpdatePosition",
                        Message = "Position has been updated", 
                        CreatedAt = DateTime.Now,
                        Details = JsonSerializerHelper.Serialize(new
                        {
                            positionId,
                            positionValue,
                            userId = UserId,
                            oldId
                        })};
            // Same rule as for departments: without oldId only the ClickHouse update runs.
            if (oldId != null)
            {
                var othSub = await ryo.OhsStructElements
                    .Include(t => t.TaskRecorders)
                    .Where(t => t.Id == oldId).AsSplitQuery().FirstOrDefaultAsync() ?? throw new BadRequestException($"OHS struct with id {oldId} not found");

                foreach (var record in othSub.TaskRecorders)
                {
                    log.Details += $"\nrecorderId: {record.GuidIdentifier}";
                    record.LinkedToOhsPositionId = null;
                }


                // Отвязка рекордеров при изменении или удалении
                await UnlinkFromOhsObjectsRecursive(othSub);
            }
            await ryz.UpdateRecordersPositionAsync(positionId, positionValue);
        }

        public async Task UpdateRecordersOhsEmployeeAsync(string employeeId, string employeeValue, Guid UserId, string? oldId = null)
        {
            var log = new TaskRecorderLog(){
                EventKey = "ClickhouseRecordersUpdateEmployee",
                        Message = "Employee has been updated", 
                        CreatedAt = DateTime.Now,
                        Details = JsonSerializerHelper.Serialize(new
                        {
                            employeeId,
                            employeeValue,
                            userId = UserId,
                            oldId
                        })};
            // Same rule as for departments: without oldId only the ClickHouse update runs.
            if (oldId != null)
            {
                var othSub = await ryo.OhsStructElements
                    .Include(t => t.TaskRecorders)
                    .Where(t => t.Id == oldId).AsSplitQuery().FirstOrDefaultAsync() ?? throw new BadRequestException($"OHS struct with id {oldId} not found");
                foreach (var record in othSub.TaskRecorders)
                {
                    log.Details += $"\nrecorderId: {record.GuidIdentifier}";
                    record.LinkedToOhsEmployeeId = null;
                }


                // Отвязка рекордеров при изменении или удалении
                await UnlinkFromOhsObjectsRecursive(othSub);
            }
            await ryz.UpdateRecordersEmployeeAsync(employeeId, employeeValue);
        }

        private async Task<List<LinkTaskRecorderToOhsCandidateModel>> GetOrgStructureFiltered(CancellationToken cancellationToken = default)
        {
            var relationsAndDataSets = await rza.GetOrgStructureDatasetsAndRelations(cancellationToken);

            var mainDatasets = relationsAndDataSets.DataSets
                .Where(x => x.IsAdditionalTable == false)
                .OrderBy(x => x.DisplayOrder).ToList();

            // Non-additional datasets ordered by DisplayOrder are read as departments, positions
            // and employees at indexes 0, 1 and 2. There must be at least three, and the third
            // needs a field named objectguid or usersid in any case, so "ObjectGUID" passes. Any
            // further datasets are ignored.
            if (mainDatasets.Count < 3 || mainDatasets[2].Fields.Any(x => x.Name.ToLower() == "objectguid" || x.Name.ToLower() == "usersid") == false)
            {
                throw new BadRequestException("UserSID or ObjectGUID field not configured for employee dataset");
            }

            var res = await rza.GetOrgStructureRootTreeDataAsync(cancellationToken);

            var departmentsDataSetId = mainDatasets[0].Id;
            var positionsDataSetId = mainDatasets[1].Id;
            var employeesDataSetId = mainDatasets[2].Id;

            var resultList = await GetOgrStructureChildrenRecursive(res, departmentsDataSetId, positionsDataSetId, employeesDataSetId, cancellationToken: cancellationToken);

            return resultList;
        }
    }
}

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
        private PSDatabaseContext _psDbContext;
        private TaskMiningDbContext _tmDbContext;
        private ITMLicensesService ryq;
        private IHubContext<TaskRecorderHub> ryr;
        private TaskRecordersResolver rys;
        private IConfiguration _config;
        private IDateTimeProvider _timeProvider;
        private ICacheService _cacheService;
        private ISecurityAuditService _securityAuditService;
        private IMapper _mapper;
        private INotificationService _notificationService;
        private IClickhouseTransferService _clickhouseTransferService;
        private IDataSetQueryFacade _dataSetQueryFacade;
        private IGrayLogRepository _grayLogRepository;
        private IAccessEvaluationService _accessEvaluationService;
        // the names the other pieces of this class give the same dependencies
        private PSDatabaseContext _context => _psDbContext;
        private PSDatabaseContext _dbContext => _psDbContext;
        private PSDatabaseContext dbContext => _psDbContext;
        private PSDatabaseContext context => _psDbContext;
        private ISecurityAuditService _securityLogService => _securityAuditService;
        private ISecurityAuditService securityAuditService => _securityAuditService;
        private IClickhouseTransferService _jobScheduler => _clickhouseTransferService;
        private TaskRecordersResolver _recordersService => rys;
        private TaskRecordersResolver recordersResolver => rys;
        private IHubContext<TaskRecorderHub> _notificationHubContext => ryr;
        private IHubContext<TaskRecorderHub> recorderHub => ryr;
        private INotificationService notificationService => _notificationService;
        private IDateTimeProvider _dateTimeProvider => _timeProvider;
        private IDateTimeProvider _time => _timeProvider;
        private IAccessEvaluationService _accessRuleResourceIdsService => _accessEvaluationService;
        private IAccessEvaluationService accessEvaluationService => _accessEvaluationService;
        private DbSet<TaskRecorder> _taskRecorderRepository => _psDbContext.TaskRecorders;
        // the departments GetTaskRecorders may list ("NO_DEPARTMENT" for none): none until set
        internal HashSet<string> _restriction = [];
    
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
            _psDbContext = dbContextInstance;
            _tmDbContext = tmDbContext;
            ryq = licensesService;
            ryr = hubContext;
            rys = resolver;
            _config = config;
            _timeProvider = timeProvider;
            _cacheService = cache;
            _securityAuditService = securityAuditService;
            _mapper = mapper;
            _notificationService = notificationService;
            _clickhouseTransferService = clickhouseTransferService;

            _dataSetQueryFacade = dataSetQueryFacade;
            _grayLogRepository = grayLogRepository;
            _accessEvaluationService = accessEvaluationService;
        }

        public Task<TaskRecorderListResult<TaskRecorder>> GetRecorders(UserDto user, TaskRecorderFilter? filter = null, CancellationToken ct = default)
            // the current version of this member stands in the pieces of this class
            => GetTaskRecordersAsync(filter, user, ct);

        /// <summary>
        /// Returns soft-deleted recorders ordered by Id. IgnoreQueryFilters keeps any global filter
        /// on the set from hiding them.
        /// </summary>
        public async Task<TaskRecorder[]> GetHiddenRecorders()
        {
            return await _psDbContext.TaskRecorders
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
            var res = await _psDbContext.TaskRecorders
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
            TaskRecorder taskRecorder = await _psDbContext.TaskRecorders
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
                        r.Mode == TaskRecorderMode.Dialog && r.Screenshot),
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
                    .Where(a => a.AbsenceType == AbsenceType.Other)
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

        public Task<TaskRecorder> UpdateRecorder(TaskRecorder taskRecorder)
            // the current version of this member stands in the pieces of this class
            => EditTaskRecorder(taskRecorder);

        /// <summary>
        /// Редактирование записи статуса рекордеров
        /// </summary>
        public Task<List<TaskRecorder>> BatchUpdateRecorders(BatchUpdateTaskRecordersInput input)
            // the current version of this member stands in the pieces of this class
            => UpdateDarkRecorderModeAsync(input);

        /// <summary>
        /// Связь непривязанного записчика с корневым элементом OHS-структуры
        /// </summary>
        public Task<TaskRecorder> LinkTaskRecorderToOhsAsync(LinkTaskRecorderToOhsRequest request, Guid UserId, CancellationToken cancellationToken = default)
            // the current version of this member stands in the pieces of this class
            => LinkTaskRecorderToOhsOrDomain(request, UserId, cancellationToken);

        public Task<List<TaskRecorder>> BatchLinkTaskRecordersToOhsDepartmentAsync(LinkTaskRecordersToOhsDepartmentRequest request, Guid UserId, CancellationToken ct = default)
            // the current version of this member stands in the pieces of this class
            => LinkTaskRecordersToOhsDepartment(request, UserId, ct);

        /// <summary>
        /// Отвязка записчиков от OHS-структуры
        /// </summary>
        public Task<List<TaskRecorder>> UnlinkTaskRecordersFromOhsAsync(UnlinkTaskRecordersFromOhsRequest request, Guid UserId, CancellationToken cancellationToken = default)
            // the current version of this member stands in the pieces of this class
            => ((ITaskRecorderService)this).UnlinkTaskRecordersFromOhsAsync(request, UserId, cancellationToken);

        /// <summary>
        /// Отвязка записчиков от департамента OHS-структуры
        /// </summary>
        public Task UnlinkRecordersFromOhsDepartmentByIdAsync(string departmentId, Guid UserId)
            // the current version of this member stands in the pieces of this class
            => BreakOhsLinkForRecordersWithDepartment(departmentId, UserId);

        /// <summary>
        /// Отвязка записчиков от должности OHS-структуры
        /// </summary>
        public Task UnlinkRecordersFromOhsPositionByIdAsync(string positionId, Guid UserId)
            // the current version of this member stands in the pieces of this class
            => BreakOhsLinking(positionId, UserId);

        /// <summary>
        /// Отвязка записчиков от сотрудника OHS-структуры
        /// </summary>
        public Task UnlinkRecordersFromOhsEmployeeByIdAsync(string employeeId, Guid UserId)
            // the current version of this member stands in the pieces of this class
            => BreakOhsLinkForRecordersWithEmployee(employeeId);

        public Task BreakRecordersLinkToOhs(Guid UserId, string? departmentId = null, string? positionId = null, string? employeeId = null)
            // the current version of this member stands in the pieces of this class
            => UnlinkFromOHSAsync(departmentId, positionId, employeeId, UserId);

        public Task UpdateRecordersOhsDepartmentAsync(string departmentId, string departmentValue, Guid UserId, string? oldId = null)
            // the current version of this member stands in the pieces of this class
            => UpdateRecorderDepartmentOhs(departmentId, departmentValue, UserId, oldId);

        public Task UpdateRecordersOhsPositionAsync(string positionId, string positionValue, Guid UserId, string? oldId = null)
            // the current version of this member stands in the pieces of this class
            => UpdateCurrentPositionForRecorders(positionId, positionValue, UserId, oldId);

        public Task UpdateRecordersOhsEmployeeAsync(string employeeId, string employeeValue, Guid UserId, string? oldId = null)
            // the current version of this member stands in the pieces of this class
            => UpdateCurrentEmployeeForRecorders(employeeId, employeeValue, UserId, oldId);

        private async Task<List<LinkTaskRecorderToOhsCandidateModel>> GetOrgStructureFiltered(CancellationToken cancellationToken = default)
        {
            var relationsAndDataSets = await _dataSetQueryFacade.GetOrgStructureDatasetsAndRelations(cancellationToken);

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

            var res = await _dataSetQueryFacade.GetOrgStructureRootTreeDataAsync(cancellationToken);

            var departmentsDataSetId = mainDatasets[0].Id;
            var positionsDataSetId = mainDatasets[1].Id;
            var employeesDataSetId = mainDatasets[2].Id;

            var resultList = await GetOgrStructureChildrenRecursive(res, departmentsDataSetId, positionsDataSetId, employeesDataSetId, cancellationToken: cancellationToken);

            return resultList;
        }
    }

    internal static class TaskRecorderServiceAliases
    {
        extension(DbSet<TaskRecorder> set) { public IEnumerable<TaskRecorder> GetAll() => set.Include(x => x.LinkedMonitors).Include(x => x.TaskRecordSeriesList); }
        extension(TaskRecorderFilter f)
        {
            public DateTime? DateFrom => f.CreationTime?.TryGetValue("from", out var d) == true ? d : null;
            public DateTime? DateTo => f.CreationTime?.TryGetValue("to", out var d) == true ? d : null;
        }
    }
}

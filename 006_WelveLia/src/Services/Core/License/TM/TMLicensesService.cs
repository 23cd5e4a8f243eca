/*
 * Manages monitor licenses for task recorders through the EF Core database context: it queries
 * licenses, assigns free ones to recorders, releases them, and keeps the recorder flags
 * IsActivated, IsLightRecorderLicensedAndEnabled and IsDarkRecorderLicensed in step with those
 * assignments. Every time check reads the injected time provider's UtcNow, and a license counts as
 * current when StartDate <= now <= EndDate. ActivateRecorders, DeactivateRecorders and
 * UpdateRecordersActivation change tracked entities, log security audit entries as they go, and
 * write everything with one SaveChangesAsync at the end. ReleaseAssignedLicense is the shared step
 * that detaches a license and closes its open history record. The read methods build view models
 * for recorder lists, usage per license type and activation history.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using WelveLia.Application.Interfaces.Core.Utilits;
using WelveLia.Domain.Core.Audit.Enums;
using WelveLia.Domain.Core.Licensing.Entity;
using WelveLia.Domain.TaskRecorder.Entities;
using WelveLia.Helpers;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Models.Audit;
using WelveLia.Services.Interfaces.Audit;
using WelveLia.Services.Interfaces.Core.Licensing;
using WelveLia.Shared;
using WelveLia.ViewModels.License;
using WelveLia.ViewModels.TaskRecorder;
using QLicenseCore;

namespace WelveLia.Services.Core.License.TM;

public partial class TMLicensesService : ITMLicensesService
{
    private readonly PSDatabaseContext _db;
    private readonly IDateTimeProvider _timeProvider;
    private readonly ISecurityAuditService _securityAuditService;

    private byte[] pmPublicKey;
    private byte[] psPublicKey;

    public TMLicensesService(PSDatabaseContext db, IDateTimeProvider timeProvider,
        ISecurityAuditService securityAuditService, ILogger<TMLicensesService> logger)
    {
        _db = db;
        _timeProvider = timeProvider;
        _securityAuditService = securityAuditService;
    }

    /// <summary>
    /// Builds one query with optional filters. recorderId narrows it to licenses assigned to that
    /// recorder. onlyAvailable keeps only unassigned licenses whose date range covers now.
    /// Histories are included because ReleaseAssignedLicense and ActivateRecorders edit them on the
    /// returned, tracked entities.
    /// </summary>
    public async Task<List<MonitorLicense>> GetMonitorLicenses(bool onlyAvailable = false, int? recorderId = null)
    {
        // Where(x => true) turns the DbSet into an IQueryable variable, so the conditional filters
        // below can be chained onto it before the single database round trip.
        var queryableMonitorLicense = _db.MonitorLicenses.Where(x => true);
        if (recorderId.HasValue)
        {
            queryableMonitorLicense = queryableMonitorLicense.Where(x => x.TaskRecorderId == recorderId);
        }

        if (onlyAvailable)
        {
            var now = _timeProvider.UtcNow;
            queryableMonitorLicense = queryableMonitorLicense.Where(x => x.TaskRecorderId == null && x.StartDate <= now && x.EndDate >= now);
        }

        var monitorLicenses = await queryableMonitorLicense.Include(x => x.LicenseHistories).ToListAsync();

        return monitorLicenses;
    }


    /// <summary>
    /// Получить все мониторы и их лицензии
    /// </summary>
    /// <returns>Список RecorderWithLicenseViewModel</returns>
    public async Task<List<RecorderWithLicenseViewModel>> GetAllMonitorsWithLicenses()
    {
        // Only licenses that are assigned and current right now are considered; recorders with
        // none keep the view model's default flags and empty dates.
        var now = _timeProvider.UtcNow;
        var result = new List<RecorderWithLicenseViewModel>();

        var recorders = _db.TaskRecorders.ToArray();

        // Grouping by TaskRecorderId into a dictionary makes each recorder lookup in the loop a
        // key access instead of a separate query.
        var licensesDictionary = await _db.MonitorLicenses.Include(x => x.LicenseHistories)
            .Where(x => x.TaskRecorderId != null && x.StartDate <= now && x.EndDate >= now).GroupBy(x => x.TaskRecorderId)
            .ToDictionaryAsync(x => x.Key, x => x.ToList());

        foreach (var recorder in recorders)
        {
            var taskRecorderDto = new RecorderWithLicenseViewModel()
            {
                Id = recorder.Id,
                RecorderName = recorder.Name,
                RecorderDescription = recorder.Description,
                RecorderDepartment = recorder.Department,
                RecorderCreatedDate = recorder.CreationTime,
            };
            // recorder.Id converts to the nullable key type; a recorder absent from the dictionary
            // gets null and skips the license block.
            var licenses = licensesDictionary.GetValueOrDefault(recorder.Id);

            if (licenses != null)
            {
                // If a recorder holds several current Light licenses, only the first one found
                // supplies the dates.
                var lightLicense = licenses.FirstOrDefault(l => l.Type == TaskMonitorType.Light);
                if (lightLicense != null)
                {
                    taskRecorderDto.HasLightLicense = true;
                    taskRecorderDto.LightExpirationDate = lightLicense.EndDate;
                    // The activation date comes from the latest history entry; with no history it
                    // stays null.
                    taskRecorderDto.LightActivationDate = lightLicense.LicenseHistories.OrderByDescending(x => x.ActivationDate).FirstOrDefault()?.ActivationDate;
                }

                var darkLicense = licenses.FirstOrDefault(l => l.Type == TaskMonitorType.Dark);
                if (darkLicense != null)
                {
                    taskRecorderDto.HasDarkLicense = true;
                    taskRecorderDto.DarkExpirationDate = darkLicense.EndDate;
                    taskRecorderDto.DarkActivationDate = darkLicense.LicenseHistories.OrderByDescending(x => x.ActivationDate).FirstOrDefault()?.ActivationDate;
                }
            }

            result.Add(taskRecorderDto);
        }

        // Sorting descending on the boolean puts recorders with any license first, because true
        // sorts above false; within each group the newest recorders come first.
        return result.OrderByDescending(x => x.HasDarkLicense || x.HasLightLicense).ThenByDescending(x => x.RecorderCreatedDate).ToList();
    }

    /// <summary>
    /// Метод обновляет состояние активации устройств на основе лицензий
    /// </summary>
    public async Task UpdateRecordersActivation()
    {
        // Recomputes the three license flags of every recorder from the current assignments and
        // writes an audit entry when a recorder loses activation.
        var now = _timeProvider.UtcNow;

        var validLicensesRecorderIds = new HashSet<int>();
        var expiredLicensesRecorderIds = new HashSet<int>();

        // IgnoreQueryFilters lifts the context's global filters, so the IsDeleted check on the
        // recorder is applied explicitly here; licenses tied to deleted recorders are left
        // untouched.
        var monitorLicenses = await _db.MonitorLicenses.IgnoreQueryFilters().Include(x => x.TaskRecorder).Include(x => x.LicenseHistories)
            .Where(x => x.TaskRecorder != null).Where(x => x.TaskRecorderId != null).Where(x => !x.TaskRecorder.IsDeleted).ToListAsync();
        // Expired assigned licenses are detached from their recorders and their open history is
        // closed, so they stop counting for the recorder.
        var expiredLicenses = monitorLicenses.Where(l => l.EndDate < now).ToList();

        foreach (var l in expiredLicenses)
        {
            ReleaseAssignedLicense(l);
        }

        // Current licenses are split by type: Light recorder ids go into validLicensesRecorderIds,
        // and any other type into expiredLicensesRecorderIds.
        var activeLicenses = monitorLicenses.Where(l => l.TaskRecorderId.HasValue && l.StartDate <= now && l.EndDate >= now).ToList();

        foreach (var l in activeLicenses)
        {
            if (l.Type == TaskMonitorType.Light)
                validLicensesRecorderIds.Add(l.TaskRecorderId.Value);
            else
                expiredLicensesRecorderIds.Add(l.TaskRecorderId.Value);
        }

        var recorders = await _db.TaskRecorders.ToListAsync();

        foreach (var recorder in recorders)
        {
            var isLightValid = validLicensesRecorderIds.Contains(recorder.Id);
            // A recorder with a Light license also counts as dark-licensed and activated. Example:
            // recorder 5 holds only a current Light license, so isLightValid and isDarkValid are
            // both true; holding only Dark gives false and true.
            var isDarkValid = isLightValid || expiredLicensesRecorderIds.Contains(recorder.Id);

            // Recorders whose flags already match are left unchanged, so UpdatedAt moves only on a
            // real change.
            if (recorder.IsActivated != isDarkValid ||
                recorder.IsLightRecorderLicensedAndEnabled != isLightValid ||
                recorder.IsDarkRecorderLicensed != isDarkValid)
            {
                var wasActivated = recorder.IsActivated;

                recorder.IsActivated = isDarkValid;
                recorder.IsLightRecorderLicensedAndEnabled = isLightValid;
                recorder.IsDarkRecorderLicensed = isDarkValid;
                recorder.UpdatedAt = now;

                // An audit entry is written only when a recorder goes from activated to not
                // activated; gaining activation here is not logged.
                if (wasActivated && !isDarkValid)
                {
                    await _securityAuditService.LogInfo(new SecurityLogArguments<LoggableAction>
                    {
                        Action = LoggableAction.Update,
                        ActionResult = AuditOperationResult.Success,
                        Resource = "TaskRecorder",
                        ResourceId = recorder.Id.ToString(),
                        Message = $"License expired for monitor {recorder.Name}",
                        Payload = new { OperationObjectName = recorder.Name }
                    });
                }
            }
        }

        // One save covers the released licenses, closed histories and recorder flags together.
        await _db.SaveChangesAsync();
    }

    public async Task<List<MonitorLicenseUsageViewModel>> GetMonitorLicenseUsageByTypes()
    {
        var result = new List<MonitorLicenseUsageViewModel>();
        var now = _timeProvider.UtcNow;
        // Current licenses and licenses starting at or after now are loaded and grouped
        // separately, so one license type can produce two rows: one for the current set and one
        // for the upcoming set.
        var licenses = await _db.MonitorLicenses.AsNoTracking().Where(w => w.StartDate <= now && w.EndDate >= now).ToArrayAsync();
        var licensesBeforeStartDate = await _db.MonitorLicenses.AsNoTracking().Where(w => w.StartDate >= now).ToArrayAsync();

        // Only these two license types are reported; groups of any other type are dropped by the
        // Where on each grouping.
        var typeNamesDictionary = new List<PMLicenseTypes>() { PMLicenseTypes.PmmmManyFix, PMLicenseTypes.PmfmManyFix };

        foreach (var typeGroup in licenses.GroupBy(g => g.LicenseType).Where(w => typeNamesDictionary.Contains(w.Key)))
        {
            result.Add(GetLicenceUsageViewModel(typeGroup));
        }

        foreach (var typeGroup in licensesBeforeStartDate.GroupBy(g => g.LicenseType).Where(w => typeNamesDictionary.Contains(w.Key)))
        {
            result.Add(GetLicenceUsageViewModel(typeGroup));
        }

        // Guarantees a PmmmManyFix row even when no such license exists; that row has only its
        // Type set.
        if (!result.Any(a => a.Type == NamingHelper.GetEnumDescriptionOrName(PMLicenseTypes.PmmmManyFix)))
        {
            result.Add(new MonitorLicenseUsageViewModel { Type = NamingHelper.GetEnumDescriptionOrName(PMLicenseTypes.PmmmManyFix) });
        }

        // Rows sort by the earliest Light start date, falling back to the Dark one. A row with
        // neither, such as the placeholder, has a null key and sorts first.
        return result.OrderBy(x => x.StartDateLight ?? x.StartDateDark).ToList();
    }

    /// <summary>
    /// Summarizes one license-type group into a usage row, computed in memory over the already
    /// loaded group.
    /// </summary>
    private MonitorLicenseUsageViewModel GetLicenceUsageViewModel(IGrouping<PMLicenseTypes, MonitorLicense> typeGroup)
    {
        var now = _timeProvider.UtcNow;
        var lightLicenses = typeGroup.Where(x => x.Type == TaskMonitorType.Light).ToList();
        // Min throws on an empty sequence, so the Any checks yield null dates when the group has
        // no license of that type.
        var startDateLight = !lightLicenses.Any() ? (DateTime?)null : lightLicenses.Min(m => m.StartDate);
        // End dates also take the minimum, that is, the earliest expiry among the group's Light
        // licenses.
        var endDateLight = !lightLicenses.Any() ? (DateTime?)null : lightLicenses.Min(m => m.EndDate);

        var darkLicenses = typeGroup.Where(x => x.Type == TaskMonitorType.Dark).ToList();
        var startDateDark = !darkLicenses.Any() ? (DateTime?)null : darkLicenses.Min(m => m.StartDate);
        var endDateDark = !darkLicenses.Any() ? (DateTime?)null : darkLicenses.Min(m => m.EndDate);

        var darkMonitorCount = typeGroup.Count(c => c.Type == TaskMonitorType.Dark);
        var lightMonitorCount = typeGroup.Count(c => c.Type == TaskMonitorType.Light);
        // Free and used split on assignment only, while blocked counts are independent, so a
        // license can be blocked and also free or used. Example: 3 Light licenses, one assigned
        // and blocked until tomorrow, give Free 2, Used 1, Blocked 1 and LightMonitorCount 3.
        var freeLightLicensesCount = typeGroup.Count(c => c.Type == TaskMonitorType.Light && c.TaskRecorderId == null);
        var freeDarkLicensesCount = typeGroup.Count(c => c.Type == TaskMonitorType.Dark && c.TaskRecorderId == null);
        var usedLightLicensesCount = typeGroup.Count(c => c.Type == TaskMonitorType.Light && c.TaskRecorderId != null);
        var usedDarkLicensesCount = typeGroup.Count(c => c.Type == TaskMonitorType.Dark && c.TaskRecorderId != null);
        var blockedLightLicensesCount = typeGroup.Count(c => c.Type == TaskMonitorType.Light && c.BlockedUntil != null && c.BlockedUntil >= now);
        var blockedDarkLicensesCount = typeGroup.Count(c => c.Type == TaskMonitorType.Dark && c.BlockedUntil != null && c.BlockedUntil >= now);

        var result = new MonitorLicenseUsageViewModel
        {
            Type = NamingHelper.GetEnumDescriptionOrName(typeGroup.Key),
            StartDateLight = startDateLight,
            StartDateDark = startDateDark,
            EndDateLight = endDateLight,
            EndDateDark = endDateDark,
            FreeLightLicensesCount = freeLightLicensesCount,
            FreeDarkLicensesCount = freeDarkLicensesCount,
            UsedLightLicensesCount = usedLightLicensesCount,
            UsedDarkLicensesCount = usedDarkLicensesCount,
            BlockedLightLicensesCount = blockedLightLicensesCount,
            BlockedDarkLicensesCount = blockedDarkLicensesCount,
            LightMonitorCount = lightMonitorCount,
            DarkMonitorCount = darkMonitorCount
        };

        return result;
    }

    public async Task<LicenseActivationHistoryDetailed[]> GetMonitorLicenseActivationHistoryRecords()
    {
        // History rows are loaded newest activation first, together with their license and its
        // recorder.
        var list = await _db.MonitorLicenseHistoryRecords.Include(a => a.License)
            .ThenInclude(x => x.TaskRecorder)
            .OrderByDescending(x => x.ActivationDate)
            .ToListAsync();
        // The target name falls back to the name stored in the history when the license no longer
        // points to a recorder. A Light license is labeled "Диалоговый" and any other type
        // "Фоновый".
        var result = list.Select(b => new LicenseActivationHistoryDetailed
        {
            Id = b.Id,
            LicenseId = b.LicenseId,
            TargetName = b.License.TaskRecorder?.Name ?? b.HistoryMonitorName,
            ActivationDate = b.ActivationDate,
            EndLicenseDate = b.License.EndDate,
            DeactivateDate = b.DeactivateDate,
            LicenseType = NamingHelper.GetEnumDescriptionOrName(b.License.Type) == "Light" ? "Диалоговый" : "Фоновый",
        });

        return result.ToArray();
    }

    public async Task<Dictionary<int, TaskRecorder>> DeactivateRecorders(IEnumerable<int> recorderIds,
        bool lightLicenseDeactivate = true, bool darkLicenseDeactivate = true)
    {
        // Ids with no matching recorder are simply absent from the returned dictionary; changes
        // for the recorders that were found are saved once, after the loop.
        var recorders = await _db.TaskRecorders.Where(x => recorderIds.Contains(x.Id)).ToDictionaryAsync(x => x.Id, x => x);
        foreach (var recorder in recorders.Values)
        {
            await PrivateDeactivateRecorder(recorder, lightLicenseDeactivate, darkLicenseDeactivate);
        }

        await _db.SaveChangesAsync();
        return recorders;
    }

    private async Task PrivateDeactivateRecorder(TaskRecorder recorder, bool lightLicenseDeactivate = true,
        bool darkLicenseDeactivate = true)
    {
        // Loads every license assigned to the recorder regardless of dates; the flags decide which
        // types are released.
        var licenses = await GetMonitorLicenses(false, recorder.Id);
        foreach (var license in licenses)
        {
            if (lightLicenseDeactivate && license.Type == TaskMonitorType.Light ||
                darkLicenseDeactivate && license.Type == TaskMonitorType.Dark)
                ReleaseAssignedLicense(license);
        }

        // IsActivated is cleared only when no loaded license still references the recorder. With
        // no licenses at all, All returns true and the recorder is deactivated.
        if (licenses.All(x => x.TaskRecorder == null))
            recorder.IsActivated = false;

        // The type flags are cleared on request even when the recorder held no license of that
        // type.
        if (darkLicenseDeactivate)
            recorder.IsDarkRecorderLicensed = false;
        if (lightLicenseDeactivate)
            recorder.IsLightRecorderLicensedAndEnabled = false;

        recorder.UpdatedAt = _timeProvider.UtcNow;

        // An audit entry is written for every recorder processed, whether or not any license was
        // released.
        await _securityAuditService.LogInfo(new SecurityLogArguments<LoggableAction>
        {
            Action = LoggableAction.Update,
            ActionResult = AuditOperationResult.Success,
            Resource = "TaskRecorder",
            ResourceId = recorder.Id.ToString(),
            Message = $"Removing license from monitor {recorder.Name}",
            Payload = new { RecorderName = recorder.Name }
        });
    }

    /// <summary>
    /// Detaches the license and closes its open history record, leaving the save to the caller.
    /// Only the first history record with no DeactivateDate is closed.
    /// </summary>
    private void ReleaseAssignedLicense(MonitorLicense monitorLicense)
    {
        monitorLicense.TaskRecorder = null;
        monitorLicense.TaskRecorderId = null;
        var monitorLicenseHistory = monitorLicense.LicenseHistories.FirstOrDefault(x => x.DeactivateDate == null);
        if (monitorLicenseHistory != null)
            monitorLicenseHistory.DeactivateDate = _timeProvider.UtcNow;
    }


    public async Task<Dictionary<int, TaskRecorder>> ActivateRecorders(ActivateRecorderModel model)
    {
        var now = _timeProvider.UtcNow;
        // Ids in model.Ids that match no recorder in the database are skipped.
        var recorders = await _db.TaskRecorders.Where(x => model.Ids.Contains(x.Id)).ToDictionaryAsync(x => x.Id, x => x);
        // Free, started, unexpired and unblocked licences; a recorder gets one of each type asked
        // for unless it already holds one. With none left the recorder stays without that type.
        var free = (await GetMonitorLicenses(true)).Where(x => x.BlockedUntil == null || x.BlockedUntil < now).ToList();
        foreach (var recorder in recorders.Values)
        {
            // held lists the licenses already assigned to this recorder; a current one of a given
            // type means that type is skipped.
            var held = await GetMonitorLicenses(false, recorder.Id);
            foreach (var type in new[] { TaskMonitorType.Light, TaskMonitorType.Dark })
            {
                if (!(type == TaskMonitorType.Light ? model.LightRecorderLicensed : model.DarkRecorderLicensed) ||
                    held.Any(x => x.Type == type && x.StartDate <= now && x.EndDate >= now))
                    continue;
                var license = free.FirstOrDefault(x => x.Type == type);
                if (license == null)
                    continue;
                // Removing the license from the in-memory free list stops the same license from
                // being handed to a second recorder in this call.
                free.Remove(license);
                license.TaskRecorderId = recorder.Id;
                license.TaskRecorder = recorder;
                (license.LicenseHistories ??= []).Add(new MonitorLicenseHistory
                    { ActivationDate = now, MonitorId = recorder.Id, HistoryMonitorName = recorder.Name });
                // IsActivated is set as soon as one license of either type is assigned.
                recorder.IsActivated = true;
                if (type == TaskMonitorType.Light)
                    recorder.IsLightRecorderLicensedAndEnabled = true;
                else
                    recorder.IsDarkRecorderLicensed = true;
                recorder.UpdatedAt = now;
                await _securityAuditService.LogInfo(new SecurityLogArguments<LoggableAction>
                {
                    Action = LoggableAction.Update,
                    ActionResult = AuditOperationResult.Success,
                    Resource = "TaskRecorder",
                    ResourceId = recorder.Id.ToString(),
                    Message = $"Adding license to monitor {recorder.Name}",
                    Payload = new { RecorderName = recorder.Name }
                });
            }
        }

        // Assignments, new history records and flags for all recorders are saved together; the
        // audit entries were already written before this save.
        await _db.SaveChangesAsync();
        return recorders;
    }

    /// <summary>
    /// Only EndDate is checked, so a Dark license counts whether it is assigned or free, and also
    /// when its StartDate is still ahead.
    /// </summary>
    public async Task<bool> HasActiveDarkLicenses()
    {
        var now = _timeProvider.UtcNow;
        return await _db.MonitorLicenses.AsNoTracking()
            .AnyAsync(x => x.Type == TaskMonitorType.Dark && x.EndDate >= now);
    }
}

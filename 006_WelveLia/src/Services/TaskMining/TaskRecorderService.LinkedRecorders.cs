/*
 * Links, unlinks, soft-deletes and queries task recorders through the EF Core context, and also
 * lists the values used to filter recorders. Linking copies the target recorder's task series,
 * dark and tick flags, open schedule and absences onto the source recorder. It saves, then tells
 * that recorder's connected client over SignalR, found through the recorder resolver; unlinking
 * clears the pointer and sends the same signal. A recorder points to its base through
 * LinkedToMonitor, and the base lists its dependents in LinkedMonitors; the lookup methods follow
 * that relation at most one step. Removal, restore and ping run as bulk ExecuteUpdateAsync
 * statements without loading entities, while hiding loads, modifies and saves tracked entities.
 */
using System.Runtime.CompilerServices;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using WelveLia.Application.Exceptions;
using WelveLia.Application.Interfaces.Core.Security;
using WelveLia.Domain.TaskRecorder.Entities;
using WelveLia.Domain.TaskRecorder.Entities.Calendar;
using WelveLia.Hubs;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.Services.TaskMining.Interfaces;
using WelveLia.Shared.Enums;

namespace WelveLia.Services.TaskMining;

public partial class TaskRecorderService : ITaskRecorderService
{
  #region linking

  public async Task LinkTaskRecorder(int recorderId, int linkToRecorderId)
  {
    // Self-links are rejected before any query runs.
    if (recorderId == linkToRecorderId)
    {
      throw new BadHttpRequestException("It's impossible to link the recorder to itself.");
    }
    var recorder = await dbContext.TaskRecorders
          .Include(t => t.TaskRecordSeriesList)
          .Include(x => x.Schedules)
          .Include(x => x.Absences)
          .FirstOrDefaultAsync(x => x.Id == recorderId)
      ?? throw new NotFoundException("Recorder not found");

    // The Include keeps only schedules whose ValidTo is null, so the SingleOrDefault below sees
    // open schedules alone and throws if there is more than one.
    var linkedRecorder = await dbContext.TaskRecorders
      .Include(t => t.TaskRecordSeriesList)
      .Include(t => t.Schedules.Where(s => s.ValidTo == null))
      .Include(t => t.Absences)
      .FirstOrDefaultAsync(x => x.Id == linkToRecorderId)
      ?? throw new NotFoundException("Linked Recorder not found");

    var recorderTasksIds =  recorder.TaskRecordSeriesList.Select(t => t.Id);
    var linkedTasksIds = linkedRecorder.TaskRecordSeriesList.Select(t => t.Id);

    // Selects series the linked recorder has and this one lacks. For example, recorder {1,2} and
    // linked {2,3} adds only 3, so no pair is attached twice; the query runs when AddRange
    // enumerates it.
    var extraTasks = dbContext.TaskRecordSeriesList
      .Where(s => linkedTasksIds.Except(recorderTasksIds).Contains(s.Id));
    
    recorder.TaskRecordSeriesList.AddRange(extraTasks);
    
    // Setting the navigation lets EF fill LinkedToMonitorId on save.
    recorder.LinkedToMonitor = linkedRecorder;
    recorder.IsDarkRecorderEnabled = linkedRecorder.IsDarkRecorderEnabled;
    recorder.IsTickModeEnabled = linkedRecorder.IsTickModeEnabled;

    //remove old schedules and absences
    dbContext.RemoveRange(recorder.Schedules);
    // Existing rows are deleted rather than shared; the copies below are new rows owned by this
    // recorder, all committed together by the one SaveChangesAsync.
    dbContext.RemoveRange(recorder.Absences);

    //link new ones
    var lastSchedule = linkedRecorder.Schedules.SingleOrDefault(s => !s.ValidTo.HasValue);
    // When the linked recorder has no open schedule, this recorder is left with no schedule at
    // all.
    if (lastSchedule is not null)
    {
      dbContext.TaskRecorderSchedules.Add(new TaskRecorderSchedule()
      {
        TaskRecorderId = recorder.Id,
        ValidFrom = lastSchedule.ValidFrom,
        ValidTo = null,
        WorkStart = lastSchedule.WorkStart,
        WorkEnd = lastSchedule.WorkEnd,
        BreakStart = lastSchedule.BreakStart,
        BreakEnd = lastSchedule.BreakEnd,
        Weekends = lastSchedule.Weekends
      });
    }

    foreach (var absence in linkedRecorder.Absences)
    {
      dbContext.TaskRecorderAbsences.Add(new TaskRecorderAbsence()
      {
        TaskRecorderId = recorder.Id,
        AbsenceType = absence.AbsenceType,
        Start = absence.Start,
        End = absence.End,
        Name = absence.Name,
        IsProductive = absence.IsProductive
      });
    }

    await dbContext.SaveChangesAsync();

    // With no matching connection, FirstOrDefault yields a default pair whose Key is null, hence
    // the check. The signal goes out after saving, so the client reloads committed data.
    var client = recordersResolver.ConnectedRecorders.FirstOrDefault(x => x.Value.RecorderId == recorderId);
    if (client.Key != null)
    {
      await recorderHub.Clients.Client(client.Key).SendAsync("RecordSeriesUpdated");
    }
  }

  public async Task<List<int>> GetLinkedIds(List<int> recordersIds)
  {
    // Adds the ids of direct dependents of each given recorder; Union also drops duplicates, so
    // [5] with dependents 7 and 8 gives [5,7,8].
    var linkedRecordersIds = await dbContext.TaskRecorders
      .Where(x => recordersIds.Contains(x.Id))
      .Include(x => x.LinkedMonitors)
      .SelectMany(x => x.LinkedMonitors.Select(c => c.Id))
      .ToListAsync();

    return recordersIds.Union(linkedRecordersIds).ToList();
  }

  public async Task RemoveTaskRecorders(int[] recorderIds)
  {
    // Soft delete in one SQL update; entities already tracked by the context keep their old
    // IsDeleted value.
    await dbContext.TaskRecorders
      .Where(x => recorderIds.Contains(x.Id))
      .ExecuteUpdateAsync(x => x
        .SetProperty(o => o.IsDeleted, true)
    );
  }

  public async Task RestoreTaskRecorders(int[] recorderIds)
  {
    // IgnoreQueryFilters lets the update reach rows that a global query filter would exclude,
    // which restoring needs if deleted rows are filtered.
    await dbContext.TaskRecorders
      .IgnoreQueryFilters()
      .Where(x => recorderIds.Contains(x.Id))
      .ExecuteUpdateAsync(x => x
        .SetProperty(o => o.IsDeleted, false)
    );
  }

  public async Task<Dictionary<int, (int Id, Guid Guid)>> HideRecorders(int[] recorderIds)
  {
    // Only recorders not hidden yet are returned, keyed by id.
    var recorders = await dbContext.TaskRecorders.Where(x => recorderIds.Contains(x.Id)).ToListAsync();
    recorders.ForEach(x => x.IsDeleted = true);
    await dbContext.SaveChangesAsync();
    return recorders.ToDictionary(x => x.Id, x => (x.Id, x.GuidIdentifier));
  }

  public async Task AddOrUpdateLastPingDateAsync(int[] recorderIds)
  {
    // The time is read once so every matched row gets the same value, including rows hidden by
    // query filters.
    var now = _timeProvider.UtcNow;
    await dbContext.TaskRecorders
      .IgnoreQueryFilters()
      .Where(x => recorderIds.Contains(x.Id))
      .ExecuteUpdateAsync(x => x.SetProperty(o => o.LastSeen, now));
  }

  public async Task UnlinkTaskRecorder(Guid recorderId)
  {
    // Only this recorder's link pointer is cleared; the series, schedule and absences copied when
    // it was linked stay in place.
    var recorder = await dbContext.TaskRecorders.FirstOrDefaultAsync(x => x.GuidIdentifier == recorderId)
                   ?? throw new NotFoundException("Recorder not found");
    var recorderid = recorder.Id;
    recorder.LinkedToMonitorId = null;
    await dbContext.SaveChangesAsync();

    // link to client throw signal.
    var client = recordersResolver.ConnectedRecorders.FirstOrDefault(x => x.Value.RecorderId == recorderid);
    if (client.Key != null)
    {
      await recorderHub.Clients.Client(client.Key).SendAsync("RecordSeriesUpdated");
    }
  }

    /// <summary>
    /// Returns the base recorder's Guid when this recorder is linked to one. It returns its own
    /// Guid when other recorders link to it, and null otherwise, including for an unknown Guid.
    /// </summary>
    public async Task<Guid?> GetBaseTaskRecorderId(Guid recorderGuid)
    {
        var recorder = await dbContext.TaskRecorders
            .Include(x => x.LinkedToMonitor)
            .FirstOrDefaultAsync(x => x.GuidIdentifier == recorderGuid);
     
        // The null-conditional chain lets an unknown recorder fall through to the explicit null
        // check below.
        if (recorder?.LinkedToMonitor?.GuidIdentifier != null)
        {
          return recorder.LinkedToMonitor.GuidIdentifier;
        }
        
        if (recorder == null)
        {
          return null;
        }

        var isRecLichLinkedShortLicense = await dbContext.TaskRecorders
                .AnyAsync(x => x.LinkedToMonitorId == recorder.Id);
      
        return isRecLichLinkedShortLicense 
            ? recorderGuid
            : null;
    }

    /// <summary>
    /// Gathers the other members of the caller's link group whose light recorder is licensed and
    /// enabled. A dependent gets the base id, which is not license-checked, plus the base's
    /// licensed dependents. A base gets its licensed dependents, and an unlinked recorder gets an
    /// empty list.
    /// </summary>
    public async Task<List<int>> GetRecorderLinkedIds(Guid recorderGuid)
    {
        var recorderIds = new List<int>();
        // A Func rather than an expression, so the check runs in memory on the already loaded
        // collections.
        Func<TaskRecorder, bool> recorderHasDialogLicense = recorder => recorder.IsLightRecorderLicensedAndEnabled;
        
        var recorderWithLinked = await dbContext.TaskRecorders
            .Include(x => x.LinkedMonitors)
            .Include(x => x.LinkedToMonitor)
            .FirstOrDefaultAsync(x => x.GuidIdentifier == recorderGuid)
            ?? throw new NotFoundException("Recorder not found");
        
        if (recorderWithLinked.LinkedToMonitor != null)
        {
            // Queried again because the first Include loaded the base recorder but not the base's
            // own dependents.
            var baseRecorder = await dbContext.TaskRecorders
                .Include(x => x.LinkedMonitors)
                .FirstOrDefaultAsync(x => x.GuidIdentifier == recorderWithLinked.LinkedToMonitor.GuidIdentifier);
        
            if (baseRecorder is not null && baseRecorder.LinkedMonitors.Any())
            {
                recorderIds.Add(baseRecorder.Id);
                recorderIds.AddRange(baseRecorder.LinkedMonitors
                    .Where(recorderHasDialogLicense)
                    .Select(x => x.Id));
            }
        }
        else if(recorderWithLinked.LinkedMonitors.Any())
        {
            recorderIds.AddRange(recorderWithLinked.LinkedMonitors
                .Where(recorderHasDialogLicense)
                .Select(x => x.Id));

        }

        // Removes the caller's own id, which the base's dependent list contains, and any
        // duplicates.
        recorderIds = recorderIds
            .Except([recorderWithLinked.Id])
            .ToList();

        return recorderIds;
    }

    public Task<Dictionary<int, long>> GetEventsVolumeByRecorderIds(IReadOnlyCollection<int> recorderIds, CancellationToken ct = default)
        // the current version of this member stands in TaskRecorderService.TaskOpenings.cs
        => CalculateVolumeForRecordersAsync(recorderIds, ct);

    #endregion

    #region filters

    public async Task<List<string>> GetDepartments(UserDto user)
    {
        // Distinct and the empty-string filter translate to SQL, so null and empty departments
        // never reach the access check.
        var departments = await dbContext.TaskRecorders.Select(x => x.Department)
            .Distinct()
            .Where(x => !string.IsNullOrEmpty(x))
            .ToListAsync();

        // A null result means no restriction. Otherwise only departments whose names appear in the
        // returned list are kept.
        var departmentIds = await accessEvaluationService.GetAccessibleResourceIdsAsync(user, AccessRuleResourceType.Departments, AccessRole.Reader);
        if (departmentIds is not null)
            departments = departments.Where(departmentIds.Contains).ToList();
        return departments;
    }

    public async Task<List<string>> GetPositions()
    {
        // Unlike departments, positions and versions are not filtered by access rules.
        var positions = await dbContext.TaskRecorders.Select(x => x.Position)
            .Distinct()
            .Where(x => !string.IsNullOrEmpty(x))
            .ToListAsync();
        
        return positions;
    }

    public async Task<List<string>> GetVersions()
    {
        var versions = await dbContext.TaskRecorders
            .Select(x => x.Version)
            .Distinct()
            .Where(x => !string.IsNullOrEmpty(x))
            .ToListAsync();
        
        return versions;
    }

    internal static bool VersionStartsWithAny(TaskRecorder recorder, string[] value)
    {
        // Prefix match using culture-sensitive StartsWith: version "2.1.0" matches "2.1". A null
        // version never matches.
        return recorder.Version != null && value.Any(c => recorder.Version.StartsWith(c));
    }

    internal static bool DepartmentIsIn(TaskRecorder recorder, string[] value)
    {
        // Exact, case-sensitive match; a null department never matches.
        return recorder.Department != null && value.Contains(recorder.Department);
    }

    #endregion
}

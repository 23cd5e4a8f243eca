/*
 * Links task recorders to employees found in the org-structure data set, and turns cached recorder
 * heartbeats into database updates. A recursive walk fetches child leaves through the data-set
 * facade and carries the nearest matched department and position down the tree, so each matched
 * employee is returned with them. The preview loads unlinked recorders that have an identifier and
 * drops candidates whose ObjectGuid or UserSid is not unique. It then pairs the remaining
 * candidates with recorders. Heartbeats are cached per recorder, and a Hangfire job later writes
 * fresh entries to the recorder rows and removes their keys.
 */
using WelveLia.Application.Common.Caching;
using WelveLia.Application.DTOs.DataSets;
using WelveLia.Application.DTOs.OrgStruct;
using WelveLia.Application.Exceptions;
using WelveLia.Application.Interfaces.Core.Utilits;
using WelveLia.Application.Interfaces.DataSets;
using WelveLia.Domain.TaskRecorder.Entities;
using WelveLia.Domain.TaskRecorder.Enums;
using WelveLia.HangfireAddons;
using WelveLia.Hubs;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.InputModels.TaskRecorder;
using WelveLia.Services.Interfaces.Core.Licensing;
using WelveLia.Services.TaskMining.Interfaces;
using WelveLia.ViewModels.TaskRecorder;
using Hangfire;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace WelveLia.Services.TaskMining;

public partial class TaskRecorderService : ITaskRecorderService
{
    /// <summary>
    /// Returns one candidate per node whose Id equals employeeId, with the department and position
    /// values found on its ancestors or earlier siblings at the same level. The current* arguments
    /// carry those values into each recursion level.
    /// </summary>
    private async Task<List<LinkTaskRecorderToOhsCandidateModel>> GetOgrStructureChildrenRecursive(IEnumerable<DataSetTreeItemDto> data, Guid departmentId, Guid positionId, Guid employeeId, string? currentDepartmentId = null, string? currentDepartmentValue = null, string? currentPositionId = null, string? currentPositionValue = null, CancellationToken cancellationToken = default)
    {
        List<LinkTaskRecorderToOhsCandidateModel> resultList = new List<LinkTaskRecorderToOhsCandidateModel>();

        string? currentLocalDepartmentId = currentDepartmentId;
        string? currentLocalDepartmentValue = currentDepartmentValue;
        string? currentLocalPositionId = currentPositionId;
        string? currentLocalPositionValue = currentPositionValue;

        foreach (var item in data)
        {
            // First throws if a node has no primary-key or main field, so every tree node must
            // define both.
            string? keyFieldData = item.Data[item.Fields.First(x => x.IsPrimaryKey).Name];
            string? mainFieldData = item.Data[item.Fields.First(x => x.IsMain).Name];

            // The department, position and employee checks are independent, and the latest match
            // overwrites the locals used for the following nodes.
            if (item.Id == departmentId)
            {
                currentLocalDepartmentId = keyFieldData;
                currentLocalDepartmentValue = mainFieldData;
            }

            if (item.Id == positionId)
            {
                currentLocalPositionId = keyFieldData;
                currentLocalPositionValue = mainFieldData;
            }

            // Employee nodes end the descent: they are recorded and their children are never
            // fetched. Aliases are compared in lower case, and if a field is missing its value
            // stays null.
            if (item.Id == employeeId)
            {
                var objectGuidField = item.Fields.FirstOrDefault(x => x.Alias.ToLower() == "objectguid")?.Name;
                var userSidField = item.Fields.FirstOrDefault(x => x.Alias.ToLower() == "usersid")?.Name;

                resultList.Add(new LinkTaskRecorderToOhsCandidateModel
                {
                    DepartmentId = currentLocalDepartmentId,
                    DepartmentValue = currentLocalDepartmentValue,
                    PositionId = currentLocalPositionId,
                    PositionValue = currentLocalPositionValue,
                    EmployeeId = keyFieldData,
                    EmployeeValue = mainFieldData,
                    UserSid = userSidField != null ? item.Data[userSidField] : null,
                    ObjectGuid = objectGuidField != null ? item.Data[objectGuidField] : null,
                });
                continue;
            }

            // Both child kinds use the same request, differing only in the last flag (true for
            // children, false for self-referencing children). The parent filter is the current
            // department key or, before any department is matched, this node's own key; for a root
            // node keyed "17" that filter is "17".
            if (item.HaveChildren)
            {
                var childData = await _dataSetQueryFacade.GetOrgStructureTreeLeafAsync(
                    new GetChildDataRequestDto(item.Id,
                        keyFieldData,
                        currentLocalDepartmentId ?? keyFieldData,
                        true), cancellationToken);

                resultList.AddRange(await GetOgrStructureChildrenRecursive(childData, departmentId, positionId, employeeId, currentLocalDepartmentId,
                    currentLocalDepartmentValue, currentLocalPositionId, currentLocalPositionValue,
                    cancellationToken));
            }

            if (item.HaveSelfReferenceChildren)
            {
                var childData = await _dataSetQueryFacade.GetOrgStructureTreeLeafAsync(
                    new GetChildDataRequestDto(item.Id,
                        keyFieldData,
                        currentLocalDepartmentId ?? keyFieldData,
                        false), cancellationToken);

                resultList.AddRange(await GetOgrStructureChildrenRecursive(childData, departmentId, positionId, employeeId, currentLocalDepartmentId,
                    currentLocalDepartmentValue, currentLocalPositionId, currentLocalPositionValue,
                    cancellationToken));
            }
        }

        // Empty input returns an empty list without any data-set calls.
        return resultList;

    }

    public async Task<AutolinkOhsPreviewResult> AutolinkOhsRecordersGetPreview(CancellationToken cancellationToken = default)
    {
        var recorders = await _psDbContext.TaskRecorders
            .Where(x => x.LinkedToOhsStatus == LinkedToOhsStatusType.NotLinkedToOhs && (x.UserIdentifier != null || x.UserSid != null))
            .AsNoTracking()
            .ToListAsync(cancellationToken);

        // A candidate survives only if exactly one entry matches its ObjectGuid or UserSid. Two
        // entries sharing UserSid "S" each count 2 and are both dropped. An entry with neither
        // identifier counts 0 and is also dropped.
        var candidatesFull = await GetOrgStructureFiltered(cancellationToken);
        var candidates = candidatesFull
            .Where(x => candidatesFull.Count(c => (c.ObjectGuid != null && c.ObjectGuid == x.ObjectGuid) || (c.UserSid != null && c.UserSid == x.UserSid)) == 1)
            .ToList();

        // Counts entries that had an identifier but were removed: with 10 such entries and 7 kept,
        // 3 are reported as excluded.
        var excludedDuplicatesCount = candidatesFull.Count(x => x.ObjectGuid != null || x.UserSid != null) - candidates.Count;

        // A recorder matches on UserSid or on UserIdentifier equal to ObjectGuid. Employees that
        // appear more than once, such as under several positions, are left out because the target
        // would be ambiguous.
        var linkingCandidates = candidates
            .Where(x =>
                recorders.Any(y => (y.UserSid != null && y.UserSid == x.UserSid) || (y.UserIdentifier != null && y.UserIdentifier == x.ObjectGuid)))
            .Where(x => candidates.Count(c => c.EmployeeId == x.EmployeeId) == 1)
            .ToList();

        // First cannot throw here, because each candidate already passed the same condition in
        // Any. If several recorders match, the first one in query order is used.
        var linkModels = linkingCandidates.Select(x => new LinkTaskRecorderToOhsRequest
        {
            RecorderId = recorders.First(c => (c.UserIdentifier != null && c.UserIdentifier == x.ObjectGuid) || c.UserSid != null && c.UserSid == x.UserSid).Id,
            DepartmentId = x.DepartmentId,
            DepartmentValue = x.DepartmentValue,
            PositionId = x.PositionId,
            PositionValue = x.PositionValue,
            EmployeeId = x.EmployeeId,
            EmployeeValue = x.EmployeeValue,
            ObjectGuid = x.ObjectGuid,
            UserSid = x.UserSid,
        }).ToList();

        return new AutolinkOhsPreviewResult(linkModels, excludedDuplicatesCount);
    }

    public async Task<TaskRecorder> GetRecorderInfo(Guid recorderId)
    {
        // Query filters are ignored so that soft-deleted recorders are found and restored.
        // SaveChangesAsync runs whether or not anything changed.
        var recorder =
            await _psDbContext.TaskRecorders.IgnoreQueryFilters().FirstOrDefaultAsync(x => x.GuidIdentifier == recorderId) ??
            throw new NotFoundException("Recorder not found");

        if (recorder.IsDeleted)
        {
            recorder.IsDeleted = false;
        }

        await _psDbContext.SaveChangesAsync();

        return recorder;
    }

    public async Task CacheRecorderHeartbeat(TaskRecorderHeartbeatRequest heartbeatRequest)
    {
        // The key prefix is what PutRecordersHeartbeatFromCache searches for. LastSeen is server
        // UTC time, not a time reported by the recorder.
        var key = $"task_recorder_{heartbeatRequest.RecorderGuid}";

        var recorderEntry = new TaskRecorderCacheEntry
        {
            GuidIdentifier = heartbeatRequest.RecorderGuid,
            LastSeen = _timeProvider.UtcNow,
            RecorderVersion = heartbeatRequest.RecorderVersion,
            RecorderTimeZone = heartbeatRequest.TimeZoneId
        };

        // Each heartbeat replaces the previous entry, so the cache holds only the latest one per
        // recorder for up to ten minutes.
        await _cacheService.SetAsync(key, recorderEntry, TimeSpan.FromMinutes(10));
    }

    /// <summary>
    /// DisableConcurrentExecution with a zero timeout means that a run starting while another holds
    /// the lock fails at once instead of waiting.
    /// </summary>
    [ShortRetentionJob(5)]
    [DisableConcurrentExecution(0)]
    [Queue("task-mining")]
    public async Task PutRecordersHeartbeatFromCache()
    {
        var keys = _cacheService.GetAllKeys("*").Where(x => x.Contains("task_recorder_"));
        // All recorders, including soft-deleted ones, are loaded once so that each key is resolved
        // in memory.
        var recorders = await _psDbContext.TaskRecorders.IgnoreQueryFilters().ToListAsync();

        foreach (var key in keys)
        {
            // An entry that expires between listing and reading makes TryGetValue fail; it is
            // skipped and nothing is removed.
            var watchKey = _cacheService.TryGetValue<TaskRecorderCacheEntry>(key, out var cachedObject);

            if (watchKey && cachedObject != null)
            {
                // Stale entries are discarded without updating LastSeen: an entry seen at 10:00
                // and processed at 10:03 is 3 minutes old, which exceeds 2.
                if (_timeProvider.UtcNow - cachedObject.LastSeen > TimeSpan.FromMinutes(2))
                {
                    await _cacheService.RemoveAsync(key);
                    continue;
                }

                var recorder = recorders.FirstOrDefault(x => x.GuidIdentifier == cachedObject.GuidIdentifier);

                // Keys for unknown recorders are removed so they are not examined again on later
                // runs.
                if (recorder == null)
                {
                    await _cacheService.RemoveAsync(key);
                    continue;
                }

                if (recorder.IsDeleted)
                {
                    recorder.IsDeleted = false;
                }

                var licences = await ryq.GetMonitorLicenses(false, recorder.Id);

                // Licensing is withdrawn only when no licence ends on or after the heartbeat time.
                // The update and the hub event happen only if at least one flag was still set, so
                // a recorder that is already unlicensed is not notified again.
                if (!licences.Any(x => x.EndDate >= cachedObject.LastSeen))
                {
                    if (recorder.IsActivated || recorder.IsLightRecorderLicensedAndEnabled || recorder.IsDarkRecorderLicensed)
                    {
                        recorder.IsActivated = false;
                        recorder.IsLightRecorderLicensedAndEnabled = false;
                        recorder.IsDarkRecorderLicensed = false;
                        recorder.UpdatedAt = cachedObject.LastSeen;

                        if (cachedObject.RecorderVersion != null)
                        {
                            recorder.Version = cachedObject.RecorderVersion;
                        }

                        recorder.LastSeen = cachedObject.LastSeen;
                        recorder.RecorderTimeZone = cachedObject.RecorderTimeZone;

                        var recorderClient = rys.ConnectedRecorders
                            .FirstOrDefault(x => x.Value.RecorderId == recorder.Id);

                        // A lookup that finds nothing yields a default pair whose Value is null,
                        // so no event is sent.
                        if (recorderClient.Value != null) //Recorder is in the connected recorders list
                        {
                            var client = ryr.Clients.Client(recorderClient.Key);

                            await client.SendAsync("RecorderInfoUpdated", recorder); // Send event
                        }
                    }
                }

                // Version and LastSeen are written for every fresh entry, licensed or not; a null
                // version keeps the stored one.
                if (cachedObject.RecorderVersion != null)
                {
                    recorder.Version = cachedObject.RecorderVersion;
                }

                recorder.LastSeen = cachedObject.LastSeen;

                // Changes are saved per key before the key is removed, so each cached heartbeat is
                // applied once.
                await _psDbContext.SaveChangesAsync();
                await _cacheService.RemoveAsync(key);
            }
        }
    }
}

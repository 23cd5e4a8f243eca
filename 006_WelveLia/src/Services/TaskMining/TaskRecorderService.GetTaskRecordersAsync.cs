/*
 * Builds one page of task recorders for a list view by loading every recorder from the database
 * with its linked monitors, record series and records, then filtering, access-trimming, sorting
 * and paging in memory. Each optional filter field narrows a deferred LINQ-to-Objects sequence, so
 * nothing runs until the count and the list are taken near the end. After paging, recorders whose
 * version is below the configured minimum are flagged as obsolete. The result also carries a count
 * of data-issue recorders taken from the database.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.EntityFrameworkCore;
using WelveLia.Domain.TaskRecorder.Entities;
using WelveLia.Infrastructure.Persistence.Configuration;
using WelveLia.Services.TaskMining.Interfaces;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.Shared.Enums;
using WelveLia.ViewModels.TaskRecorder;

namespace WelveLia.Services.TaskMining;

public partial class TaskRecorderService : ITaskRecorderService
{
    public async Task<TaskRecorderListResult<Domain.TaskRecorder.Entities.TaskRecorder>> GetTaskRecordersAsync(
        TaskRecorderFilter filter,
        UserDto user,
        CancellationToken ct)
    {
        // AsEnumerable switches to in-memory evaluation, so the ToLower, Contains and Func-based
        // sorting below run on the client. IgnoreQueryFilters bypasses model-level filters, which
        // is why deleted rows are handled explicitly further down.
        var taskRecorders = _context.TaskRecorders
            .Include(x => x.LinkedMonitors)
            .Include(x => x.TaskRecordSeriesList)
            .ThenInclude(x => x.TaskRecords)
            .AsSplitQuery()
            .IgnoreQueryFilters()
            .AsEnumerable();

        if (filter?.Status != null)
        {
            // Only the exact text "Online" counts as online, so a true filter keeps online
            // recorders and a false filter keeps every other status.
            taskRecorders = taskRecorders.Where(x => (x.Status == "Online") == filter.Status);
        }

        if (filter?.SearchString != null)
        {
            var searchString = filter.SearchString.ToLower();

            // Both sides are lowercased, so "ab" matches the name "LAB-01"; recorders with a null
            // or empty name never match.
            taskRecorders = taskRecorders.Where(x => !string.IsNullOrEmpty(x.Name) && x.Name.ToLower().Contains(searchString));
        }

        if (filter?.Version != null)
        {
            taskRecorders = taskRecorders.Where(x => filter.Version.Contains(x.Version));
        }

        if (filter?.License != null)
        {
            // A recorder passes if it or any linked monitor meets the condition. Case 0 means
            // neither license is present. Values other than 0, 1 and 2 leave the sequence
            // unfiltered.
            taskRecorders = filter.License switch
            {
                0 => taskRecorders.Where(x => (!x.IsDarkRecorderLicensed && !x.IsLightRecorderLicensedAndEnabled) || x.LinkedMonitors.Any(c => !c.IsDarkRecorderLicensed && !c.IsLightRecorderLicensedAndEnabled)),
                1 => taskRecorders.Where(x => x.IsDarkRecorderLicensed || x.LinkedMonitors.Any(c => c.IsDarkRecorderLicensed)),
                2 => taskRecorders.Where(x => x.IsLightRecorderLicensedAndEnabled || x.LinkedMonitors.Any(c => c.IsLightRecorderLicensedAndEnabled)),
                _ => taskRecorders
            };
        }

        if (filter?.Department != null)
        {
            taskRecorders = taskRecorders.Where(x => filter.Department.Contains(x.Department));
        }

        if (filter?.Position != null)
        {
            taskRecorders = taskRecorders.Where(x => filter.Position.Contains(x.Position));
        }

        if (filter?.DialogMode != null)
        {
            // Maps each recorder to HasTaskRecording or HasNoTaskRecording depending on whether it
            // has any record series, then keeps it if that option was selected.
            taskRecorders = taskRecorders.Where(x => filter.DialogMode.Contains(x.TaskRecordSeriesList.Count > 0 ? DialogModeOptions.HasTaskRecording : DialogModeOptions.HasNoTaskRecording));
        }

        if (filter?.DarkRecorderMode != null)
        {
            // Selected modes are OR-ed together. Disabled matches only when both dark recording
            // and tick mode are off.
            taskRecorders = taskRecorders.Where(x => filter.DarkRecorderMode.Contains(DarkRecorderModeOptions.TickMode) && x.IsTickModeEnabled || filter.DarkRecorderMode.Contains(DarkRecorderModeOptions.ScreenLogging) && x.IsDarkRecorderEnabled || filter.DarkRecorderMode.Contains(DarkRecorderModeOptions.Disabled) && !x.IsDarkRecorderEnabled && !x.IsTickModeEnabled);
        }

        DateTime from;
        DateTime to;
        if (filter?.CreationTime != null)
        {
            // Both bounds are inclusive and optional: "from" alone gives an open-ended range, and
            // missing keys add no condition.
            if (filter.CreationTime.TryGetValue("from", out from))
            {
                taskRecorders = taskRecorders.Where(x => x.CreationTime >= from);
            }

            if (filter.CreationTime.TryGetValue("to", out to))
            {
                taskRecorders = taskRecorders.Where(x => x.CreationTime <= to);
            }
        }

        // Only a true value filters; false behaves like no filter and does not select recorders
        // without issues.
        if (filter?.HasDataIssues != null && filter.HasDataIssues.Value)
        {
            taskRecorders = taskRecorders.Where(x => x.HasDataIssues);
        }

        // Deleted recorders are removed unless ShowHidden is explicitly true, including when the
        // filter itself is null.
        if (filter?.ShowHidden != true)
        {
            taskRecorders = taskRecorders.Where(x => !x.IsDeleted);
        }

        var accessibleDepartments = await _accessRuleResourceIdsService.GetAccessibleResourceIdsAsync(
            user,
            AccessRuleResourceType.Departments,
            AccessRole.Reader,
            ct);

        // A null result adds no restriction. Otherwise a recorder in department "Sales" with
        // position "Agent" is kept only if "Sales:Agent" is accessible. Recorders missing either
        // value always pass.
        if (accessibleDepartments != null)
        {
            taskRecorders = taskRecorders.Where(x =>
                x.Department == null ||
                x.Position == null ||
                accessibleDepartments.Contains($"{x.Department}:{x.Position}"));
        }

        if (filter?.SortField != null)
        {
            // Unrecognised field names fall back to sorting by Id. Values are boxed to object and
            // compared with the default comparer.
            var propertyGetter = filter.SortField switch
            {
                "name" => new Func<Domain.TaskRecorder.Entities.TaskRecorder, object>(x => x.Name),
                "creationTime" => new Func<Domain.TaskRecorder.Entities.TaskRecorder, object>(x => x.CreationTime),
                "recorderVersion" => new Func<Domain.TaskRecorder.Entities.TaskRecorder, object>(x => x.Version),
                "dialogTasks" => new Func<Domain.TaskRecorder.Entities.TaskRecorder, object>(x => x.TaskRecordSeriesList.Count),
                "linkedRecorders" => new Func<Domain.TaskRecorder.Entities.TaskRecorder, object>(x => x.LinkedMonitors.Count),
                "linkedToOhsStatus" => new Func<Domain.TaskRecorder.Entities.TaskRecorder, object>(x => x.LinkedToOhsStatus),
                _ => new Func<Domain.TaskRecorder.Entities.TaskRecorder, object>(x => x.Id)
            };

            // Only the exact text "descend" sorts descending; any other value sorts ascending.
            taskRecorders = filter.SortOrder == "descend"
                ? taskRecorders.OrderByDescending(propertyGetter)
                : taskRecorders.OrderBy(propertyGetter);
        }
        else
        {
            taskRecorders = taskRecorders.OrderBy(x => x.Id);
        }

        // Counts only top-level recorders, those not linked to a monitor. Enumerating here runs
        // the whole deferred pipeline, and the ToList below runs it again.
        var totalCount = taskRecorders.Count(x => !x.LinkedToMonitorId.HasValue);
        List<Domain.TaskRecorder.Entities.TaskRecorder> data;
        int itemsInFilteredTable;

        if (filter is { PageSize: not null, PageIndex: not null })
        {
            // PageIndex is 1-based: PageSize 20 with PageIndex 3 skips 40 and takes 20.
            data = taskRecorders
                .Where(x => !x.LinkedToMonitorId.HasValue)
                .Skip(filter.PageSize.Value * (filter.PageIndex.Value - 1))
                .Take((int)filter.PageSize).ToList();
            itemsInFilteredTable = totalCount;
        }
        else
        {
            // Without paging, linked recorders are not excluded, so they appear in the data and
            // are included in the count.
            data = taskRecorders.ToList();
            itemsInFilteredTable = data.Count;
        }

        var config = _config.GetSection("TaskMiningCompatibility").Get<TaskMiningCompatibility>();
        foreach (var doc in data)
        {
            // Versions that fail to parse are left unflagged. The flag is only ever set to true
            // here, never cleared.
            if (Version.TryParse(doc.Version, out var monitorVersion) && monitorVersion < config.MinMonitorVersion)
            {
                doc.IsVersionObsolete = true;
            }
        }
        // Counted across the whole table, not the filtered set, and without IgnoreQueryFilters.
        var itemsWithIssues = await _context.TaskRecorders.CountAsync(t => t.HasDataIssues, ct);

        return new TaskRecorderListResult<Domain.TaskRecorder.Entities.TaskRecorder>(data, itemsInFilteredTable, itemsWithIssues);
    }
}

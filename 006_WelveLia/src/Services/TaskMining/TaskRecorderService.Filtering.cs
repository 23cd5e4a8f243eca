/*
 * Builds the task recorder grid list: GetTaskRecorders takes all recorders from the repository and
 * chains in-memory filters for search text, status, version, department, position, dialog mode,
 * dark recorder mode, department access and creation date. It then drops recorders linked to a
 * monitor and sorts by the grid's first sort descriptor. Each step only wraps the sequence in a
 * lazy Where or OrderBy, so nothing runs until ToList, and any exception raised then yields an
 * empty list.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using ICSharpCode.SharpZipLib.Zip;
using Mapster;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Localization;
using Npgsql;
using NReco.Csv;
using WelveLia.Domain.TaskRecorder.Entities;
using WelveLia.Domain.TaskRecorder.Entities.Calendar;
using WelveLia.Hubs;
using WelveLia.InputModels.TaskRecorder;
using WelveLia.Services.TaskMining.Interfaces;
using WelveLia.ViewModels.TaskRecorder;

namespace WelveLia.Services.TaskMining
{
    public partial class TaskRecorderService : ITaskRecorderService
    {
        private IEnumerable<TaskRecorder> ApplyFilters(TaskRecorder model, TaskRecorderFilter filter, HashSet<string> accessibleDepartments, IEnumerable<TaskRecorder> query)
        {
            if (filter.Status.HasValue)
            {
                // A recorder counts as online when last seen less than two minutes ago and offline
                // when more than two minutes ago, so one seen exactly two minutes ago matches
                // neither. Example: LastSeen 90 seconds ago gives 1.5 minutes, so it matches only
                // Status true.
                Func<TaskRecorder, bool> recordersFilter = recorder =>
                    filter.Status.Value
                        ? _time.UtcNow - recorder.LastSeen < TimeSpan.FromMinutes(2)
                        : _time.UtcNow - recorder.LastSeen > TimeSpan.FromMinutes(2);

                // A recorder passes if it or any of its linked monitors passes, so an offline
                // recorder still appears when a linked monitor is online.
                query = query.Where(x =>
                    recordersFilter(x) ||
                    x.LinkedMonitors.Any(recordersFilter));
            }

            if (filter.Version != null)
            {
                Func<TaskRecorder, bool> versionFilter = recorder => IsVersionMatchingFilter(recorder, filter.Version);
                query = query.Where(x => versionFilter(x) || x.LinkedMonitors.Any(versionFilter));
            }

            if (filter.Department != null)
            {
                // Recorders with a null Department never pass once a department filter is set.
                query = query.Where(x => IsDepartmentContainedInFilter(x, filter.Department));
            }

            if (filter.Position != null)
            {
                query = query.Where(x => IsPositionContainedInFilter(x, filter.Position));
            }

            if (filter.DialogMode.Contains(DialogModeOptions.HasTaskRecording) || filter.DialogMode.Contains(DialogModeOptions.HasNoTaskRecording))
            {
                // Selecting both options lets every recorder through, because its series count is
                // either above zero or zero. Selecting neither skips this filter.
                query = query.Where(x =>
                    filter.DialogMode.Contains(DialogModeOptions.HasTaskRecording) && x.TaskRecordSeriesList.Count > 0 ||
                    filter.DialogMode.Contains(DialogModeOptions.HasNoTaskRecording) && x.TaskRecordSeriesList.Count == 0);
            }

            if (filter.DarkRecorderMode.Contains(DarkRecorderModeOptions.TickMode) || filter.DarkRecorderMode.Contains(DarkRecorderModeOptions.ScreenLogging) || filter.DarkRecorderMode.Contains(DarkRecorderModeOptions.Disabled))
            {
                // A recorder with both flags off matches only Disabled. One with both flags on
                // matches either TickMode or ScreenLogging.
                Func<TaskRecorder, bool> recordersFilter = recorder =>
                    filter.DarkRecorderMode.Contains(DarkRecorderModeOptions.TickMode) && recorder.IsTickModeEnabled ||
                    filter.DarkRecorderMode.Contains(DarkRecorderModeOptions.ScreenLogging) && recorder.IsDarkRecorderEnabled ||
                    filter.DarkRecorderMode.Contains(DarkRecorderModeOptions.Disabled) && !recorder.IsDarkRecorderEnabled && !recorder.IsTickModeEnabled;
                query = query.Where(recordersFilter);
            }

            // Always applied: a recorder without a department is visible only when the accessible
            // set holds the NO_DEPARTMENT key, and any other recorder needs its own department in
            // the set.
            Func<TaskRecorder, bool> restrictionFilter = recorder => string.IsNullOrEmpty(recorder.Department) ? accessibleDepartments.Contains("NO_DEPARTMENT") : accessibleDepartments.Contains(recorder.Department);
            query = query.Where(restrictionFilter);

            return query;
        }

        private IEnumerable<TaskRecorder> ApplySearchFilter(TaskRecorder model, string searchString, HashSet<string> accessibleDepartments, IEnumerable<TaskRecorder> query)
        {
            // searchString must be non-null. Matching is case-insensitive because both sides are
            // lowered, and an empty string matches every recorder with a non-empty name, since
            // Contains of an empty string is true.
            string str = searchString.ToLower();
            Func<TaskRecorder, bool> searchFilter =
                x => !string.IsNullOrEmpty(x.Name) && x.Name.ToLower().Contains(str);
            query = query.Where(searchFilter);

            return query;
        }

        private IEnumerable<TaskRecorder> ApplyDateFilter(TaskRecorder model, DateTime from, DateTime to, IEnumerable<TaskRecorder> query)
        {
            // Both bounds are inclusive.
            Func<TaskRecorder, bool> fromDateFilter = x => x.CreationTime >= from;
            query = query.Where(fromDateFilter);
            Func<TaskRecorder, bool> toDateFilter = x => x.CreationTime <= to;
            query = query.Where(toDateFilter);
            return query;
        }

        private IEnumerable<TaskRecorder> ApplyOrdering(TaskRecorder model, GridState gridState, IEnumerable<TaskRecorder> query)
        {
            Func<TaskRecorder, object> selector;

            // With no sort requested, a descending sort by series count is added to the caller's
            // gridState itself, so it remains there after this call.
            if (gridState.SortDescriptors.Count == 0)
            {
                gridState.SortDescriptors.Add(new GridSortDescriptorModel
                {
                    Member = nameof(TaskRecorder.TaskRecordSeriesList),
                    SortDirection = SortDirection.Descending
                });
            }

            // Only the first descriptor is used, and unknown member names fall back to Id.
            switch (gridState.SortDescriptors[0].Member)
            {
                case "Name":
                    selector = x => x.Name;
                    break;
                case "CreationTime":
                    selector = x => x.CreationTime;
                    break;
                case "Version":
                    selector = x => x.Version;
                    break;
                case "TaskRecordSeriesList":
                    selector = x => x.TaskRecordSeriesList.Count;
                    break;
                case "LinkedMonitors":
                    selector = x => x.LinkedMonitors.Count;
                    break;
                case "LinkedToOhsStatus":
                    selector = x => x.LinkedToOhsStatus;
                    break;
                default:
                    selector = x => x.Id;
                    break;
            }

            // Any direction other than the descending constant sorts ascending.
            query = string.Equals(ApplicationConstants.SortDescType, gridState.SortDescriptors[0].SortDirection, ApplicationConstants.DefaultComparison)
                ? query.OrderByDescending(x => selector(x))
                : query.OrderBy(x => selector(x));

            return query;
        }

        public IEnumerable<TaskRecorder> GetTaskRecorders(GridState gridState, string searchString,
            TaskRecorderFilter filter, int? ohsAssessmentId)
        {
            IEnumerable<TaskRecorder> result;
            // Typed as IEnumerable, so every Where below is LINQ to Objects and runs in memory
            // over the repository result.
            IEnumerable<TaskRecorder> query = _taskRecorderRepository.GetAll();

            query = ApplySearchFilter(new TaskRecorder(), searchString, _restriction, query);

            query = ApplyFilters(new TaskRecorder(), filter, _restriction, query);

            // The date range applies only when both ends are given, so a single bound is ignored.
            if (filter.DateFrom.HasValue && filter.DateTo.HasValue)
                query = ApplyDateFilter(new TaskRecorder(), filter.DateFrom.Value, filter.DateTo.Value, query);

            // Either way, only recorders with no LinkedToMonitorId are kept.
            if (ohsAssessmentId != null)
                query = query.Where(x => !x.LinkedToMonitorId.HasValue);
            else
                query = query.Where(x => !x.LinkedToMonitorId.HasValue);

            if (gridState != null)
                query = ApplyOrdering(new TaskRecorder(), gridState, query);
            try
            {
                // Enumeration happens here, so the filters and the sort run now, and any exception
                // they throw is caught below, giving an empty list.
                result = query.ToList();
            }
            catch (System.Exception)
            {
                result = new List<TaskRecorder>();
            }

            return result;
        }

        /// <summary>
        /// A null Position never matches, even if the filter array holds null.
        /// </summary>
        internal static bool IsPositionContainedInFilter(TaskRecorder recorder, string[] value)
        {
            return recorder.Position != null && value.Contains(recorder.Position);
        }

        internal static bool IsDepartmentContainedInFilter(TaskRecorder recorder, string[] value) => recorder.Department != null && value.Contains(recorder.Department);

        internal static bool IsVersionMatchingFilter(TaskRecorder recorder, string[] value) => recorder.Version != null && value.Contains(recorder.Version);
    }
}

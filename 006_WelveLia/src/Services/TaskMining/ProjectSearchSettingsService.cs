/*
 * Derives and reads the process-search settings attached to a task-recorder project.
 * RecalculateMarkupParametersAsync takes the median event count and median duration across the
 * project's logs, sets the length and duration bounds to half and double those medians, then
 * saves. GetProjectSearchSettings loads the same settings row together with its event masks. Both
 * find the settings through the project's SearchSettingsId and throw a localized
 * InvalidOperationException when no row is found.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using WelveLia.Domain.TaskRecorder.Entities;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Services.TaskMining.Interfaces;

namespace WelveLia.Services.TaskMining
{
    public partial class ProjectSearchSettingsService : IProjectSearchSettingsService
    {
        
        private readonly PSDatabaseContext _db;

        
        private readonly IStringLocalizer<SharedResource> _localizer;

        public ProjectSearchSettingsService(PSDatabaseContext db, IStringLocalizer<SharedResource> localizer)
        {
            _db = db;
            _localizer = localizer;
        }
        
        public async Task<ProcessSearchSettings> RecalculateMarkupParametersAsync(Guid projectId, CancellationToken cToken = default)
        {
            // Durations are cast to long, so fractional seconds are dropped before the median is
            // taken.
            var lengths = await _db.TaskRecorderProjectLogs.Where(l => l.TaskRecordProjectId == projectId)
                .Select(l => new {EventsCount = l.LogEvents.Count, DurationSeconds = (long)l.LogDuration.TotalSeconds}).ToListAsync(cToken);

            // Event counts are ints, so the division is integer: counts 3 and 8 give a median of
            // (3+8)/2 = 5, then bounds of 2 and 10.
            var eventsMedian = Median(lengths.Select(l=>l.EventsCount).ToList());
            var durationMedian = Median(lengths.Select(l=> l.DurationSeconds).ToList());

            var searchSettingsId = await _db.TaskRecorderProjects.Where(p => p.Id == projectId).Select(p => p.SearchSettingsId).FirstOrDefaultAsync(cToken);
            var processSearchSettings = await _db.ProcessSearchSettings.FindAsync(new object[]{searchSettingsId}, cToken) ??
                                        throw new InvalidOperationException(string.Format(_localizer["SearchSettingsForProjectNotFound"], projectId));

            // With no logs both medians are 0, so every bound except the fixed gap becomes 0.
            processSearchSettings.MinEventsLength = eventsMedian / 2;
            processSearchSettings.MaxEventsLength = eventsMedian * 2;
            processSearchSettings.MaxGapEventsLength = 5;
            processSearchSettings.MinDurationSeconds = durationMedian / 2;
            processSearchSettings.MaxDurationSeconds = durationMedian * 2;
            // One save persists all five changed fields on the tracked entity.
            await _db.SaveChangesAsync(cToken);

            return processSearchSettings;
        }

        /// <summary>
        /// The filter matches the settings whose Id is referenced by the project with this
        /// projectId.
        /// </summary>
        public async Task<ProcessSearchSettings> GetProjectSearchSettings(Guid projectId, CancellationToken cToken = default) =>
            await _db.ProcessSearchSettings.Include(s => s.UserEventMasks).Include(s => s.EventMask)
                .FirstOrDefaultAsync(s => _db.TaskRecorderProjects.Any(p => p.Id == projectId && p.SearchSettingsId == s.Id), cToken)
            ?? throw new InvalidOperationException(string.Format(_localizer["SearchSettingsForProjectNotFound"], projectId));

        // Middle value of the sorted list; an even count averages the two middle values, an empty list gives 0.
        private static T Median<T>(List<T> values) where T : System.Numerics.INumber<T>
        {
            if (values.Count == 0) return T.Zero;
            // Sorts the caller's list in place; both callers pass fresh lists from ToList.
            values.Sort();
            var mid = values.Count / 2;
            return values.Count % 2 == 1 ? values[mid] : (values[mid - 1] + values[mid]) / T.CreateChecked(2);
        }
    }
}

/*
 * Serves HTTP endpoints that report on and control Hangfire background jobs through the static
 * JobStorage.Current. GetJobs reads a retention period in days from the security-logs settings,
 * collects job IDs from six monitoring states within that window, loads the details once per ID,
 * filters them by queue, maps them to response objects, and trims one named job down to its newest
 * successful run. GetRecurringJobs reads recurring job entries over a storage connection. StopJob
 * deletes a job by its ID.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Localization;
using WelveLia.Common.Extensions;
using WelveLia.Domain.Core.Hangfire;
using WelveLia.Infrastructure.Auth.Licence;
using WelveLia.InputModels;
using WelveLia.SerializationTypes.Responses;
using WelveLia.Services.Interfaces;
using WelveLia.UserAuth;
using Hangfire;
using Hangfire.Storage;

namespace WelveLia.ApiControllers
{
    /// <summary>
    /// Each action's ActionName fills the route, so GetJobs answers at
    /// api/v0/background-jobs/get-jobs-details.
    /// </summary>
    [ApiController]
    [CheckBlockedTokens]
    [BaseLicensedResource]
    [Authorize]
    [Tags("Hangfire API")]
    [Route("api/v0/background-jobs/[action]")]
    public class HangfireController : ControllerBase
    {
        /// <summary>
        /// Translates the keys of each history entry's state data into display labels.
        /// </summary>
        private readonly IStringLocalizer<SharedResource> _localizer;
        /// <summary>
        /// Supplies the security-logs settings, whose lifetime value sets how far back GetJobs
        /// looks.
        /// </summary>
        private readonly ISettingsService _settingsService;

        public HangfireController(IStringLocalizer<SharedResource> localizer, ISettingsService settingsService)
        {
            _localizer = localizer;
            _settingsService = settingsService;
        }

        [ActionName("get-jobs-details")]
        [HttpGet]
        [ProducesResponseType(typeof(void), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status401Unauthorized)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
        public async Task<HangfireJobsDetails[]> GetJobs([FromQuery] HangfireJobFilter filter)
        {
            var settings = await _settingsService.GetSecurityLogsSettings();
            var setting = settings.Setting["SecurityLogsLifetime"];
            // The setting is read as whole days. A value that is not an integer gives null, and
            // the method returns an empty array without touching job storage.
            var jobsLifeTime = int.TryParse(setting.Value, out var value) ? value : (int?)null;
            if (jobsLifeTime == null)
                return Array.Empty<HangfireJobsDetails>();

            var monitorApi = JobStorage.Current.GetMonitoringApi();
            // The cutoff uses local time. With a lifetime of 7, a call at noon keeps jobs stamped
            // at or after noon seven days earlier.
            var dateRange = DateTime.Now.AddDays(-jobsLifeTime.Value);
            // For the "default" queue, a job matches when it has no Job, its queue is null, or its
            // queue is "default". Any other queue name needs an exact match.
            var filteringFunc = new Func<Hangfire.Storage.Monitoring.JobDetailsDto, bool>(detailsDto =>
            {
                if (filter.Queue == "default") return detailsDto.Job is null || detailsDto.Job.Queue == filter.Queue || detailsDto.Job.Queue is null;
                return detailsDto.Job.Queue == filter.Queue;
            });

            // 1. Gather all IDs from all states
            var jobIds = monitorApi.EnqueuedJobs(filter.Queue, 0, int.MaxValue)
                .Where(j => j.Value.EnqueuedAt is null || j.Value.EnqueuedAt >= dateRange)
                .Select(j => j.Key)
                .ToList();

            // Only the enqueued list is fetched per queue; scheduled, processing, succeeded,
            // failed and deleted jobs come from every queue. Queue filtering for them happens once
            // the details are loaded. In every state, an entry with a null timestamp is kept.
            jobIds.AddRange(monitorApi.ScheduledJobs(0, int.MaxValue)
                .Where(j => j.Value.ScheduledAt is null || j.Value.ScheduledAt >= dateRange)
                .Select(j => j.Key));

            jobIds.AddRange(monitorApi.ProcessingJobs(0, int.MaxValue)
                .Where(j => j.Value.StartedAt is null || j.Value.StartedAt >= dateRange)
                .Select(j => j.Key));

            jobIds.AddRange(monitorApi.SucceededJobs(0, int.MaxValue)
                .Where(j => j.Value.SucceededAt is null || j.Value.SucceededAt >= dateRange)
                .Select(j => j.Key));

            jobIds.AddRange(monitorApi.FailedJobs(0, int.MaxValue)
                .Where(j => j.Value.FailedAt is null || j.Value.FailedAt >= dateRange)
                .Select(j => j.Key));

            jobIds.AddRange(monitorApi.DeletedJobs(0, int.MaxValue)
                .Where(j => j.Value.DeletedAt is null || j.Value.DeletedAt >= dateRange)
                .Select(j => j.Key));

            // 2. Deduplicate the list
            var uniqueJobIds = jobIds.Distinct().OrderDescending();

            // 3. Fetch full JobDetailsDto 
            // We use a dictionary to cache the details so we don't call JobDetails(id) twice for the same ID.
            var jobDetailsCache = uniqueJobIds.ToDictionary(id => id, id => monitorApi.JobDetails(id));
            // Jobs whose Job is null pass whatever the queue, and all others must satisfy the
            // queue filter.
            var jobDetails = jobDetailsCache
                .Where(j => j.Value.Job is null || filteringFunc(j.Value))
                .Select(j =>
                {
                    var job = j.Value;
                    // The first History entry is taken as the job's latest state. An empty history
                    // would throw at this index.
                    var lastHistoryState = job.History[0];
                    var response = new HangfireJobsDetails()
                    {
                        Id = j.Key,
                        CreatedAt = job.CreatedAt,
                        FullName = job.GetJobFullName(),
                        History = job.History.Select(h => new HangfireJobHistory
                        {
                            State = HangfireJobStateGenerator.GetEnumJobState(h.StateName),
                            CreatedAt = h.CreatedAt,
                            Items = h.Data.Select(d => new KeyValuePair<string, string>(
                                _localizer[d.Key],
                                d.Value))
                        })
                    };

                    var lastHistoryStateEnum = HangfireJobStateGenerator.GetEnumJobState(lastHistoryState.StateName);

                    // If the job succeeded, add a new field with performance time
                    if (lastHistoryStateEnum == HangfireJobState.Succeeded)
                    {
                        // Both values are parsed from the state data as longs, so a missing key or
                        // a non-numeric value throws. For example, PerformanceDuration "120" and
                        // Latency "30" give 150.
                        response.TotalDuration = long.Parse(lastHistoryState.Data["PerformanceDuration"]) + long.Parse(lastHistoryState.Data["Latency"]);
                    }

                    return response;
                }
                ).ToArray();

            // Jobs are grouped by display name. The final sort by CreatedAt replaces the ID
            // ordering applied earlier.
            var grouped = jobDetails
            .GroupBy(d => d.FullName)
            .SelectMany(group =>
             {
                 // SPECIAL CASE: If this is the NodeChangeService
                 if (group.Key == "NodeChangeService - RecalculateTreeNumbers")
                 {
                     // Find the latest SUCCEEDED job
                     var sorted = group.Where(d => d.History.Any(h => h.State == HangfireJobState.Succeeded))
                                       .OrderByDescending(d => d.CreatedAt);

                     // A job counts as successful if any of its history entries is Succeeded. With
                     // five runs, three successful and two failed, three are returned: the newest
                     // successful run plus both failed ones.
                     if (sorted.Any())
                     {
                         // Take the latest successful one, plus anything NOT successful (failed or processing)
                         return sorted.Take(1).Concat(group.Where(d => !d.History.Any(h => h.State == HangfireJobState.Succeeded)));
                     }

                     // If no successful jobs, just show everything in the group
                     return group;
                 }

                 // DEFAULT BEHAVIOR: Return all jobs in the group
                 return group;
             })
            .OrderByDescending(d => d.CreatedAt);

            // Materializes the deferred query, so grouping and sorting run only here.
            return grouped.ToArray();
        }

        [ActionName("get-recurring-jobs-details")]
        [HttpGet]
        [ProducesResponseType(typeof(HangfirRecurringJobDetails[]), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status401Unauthorized)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
        public async Task<HangfirRecurringJobDetails[]> GetRecurringJobs()
        {
            // The connection is disposed when the block ends, so the results are turned into an
            // array inside it.
            using (var storageConnection = JobStorage.Current.GetConnection())
            {
                var systemRecurringJobs = storageConnection.GetRecurringJobs();
                // The name takes the form "Method - Type", so a method Run on class Foo gives "Run
                // - Foo". A null Job gives an empty string, and a null last state stays null.
                var recurringJobs = systemRecurringJobs.Select(j => new HangfirRecurringJobDetails()
                {
                    FullName = j.Job is null ? string.Empty : j.Job.Method.Name + " - " + j.Job.Method.ReflectedType.Name,
                    Cron = j.Cron,
                    NextExecution = j.NextExecution,
                    LastExecution = j.LastExecution,
                    LastJobState = j.LastJobState is not null ? HangfireJobStateGenerator.GetEnumJobState(j.LastJobState) : null,
                }).OrderByDescending(d => d.LastExecution);

                // The array is built before the connection is disposed, because the Select is
                // lazy.
                return recurringJobs.ToArray();
            }
        }

        [ActionName("stop-job")]
        [HttpPost]
        [ProLicensedResource]
        [ProducesResponseType(typeof(void), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status401Unauthorized)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
        public async Task<IActionResult> StopJob([FromBody] StopJobRequest request)
        {
            // The result of Delete is ignored, so Ok is returned even when no job with that ID
            // exists.
            BackgroundJob.Delete(request.JobId);

            return Ok();
        }
    }
}

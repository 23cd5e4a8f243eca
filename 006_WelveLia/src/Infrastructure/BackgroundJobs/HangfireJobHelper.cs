/*
 * Finds Hangfire jobs in chosen states that match a caller predicate, and can check for them or
 * delete them. FindJobs asks the monitoring API for each requested state in turn. It turns each
 * listing into pairs of job id and JobDto, keeps the matching ids and returns them without
 * duplicates. HasJobs and CancelJobs build on FindJobs, and JobCancellationResult compares
 * successful deletions with matches.
 */
using Hangfire;
using Hangfire.Common;
using Hangfire.States;
using Hangfire.Storage;

namespace WelveLia.Infrastructure.BackgroundJobs;

public static class HangfireJobHelper {
    /// <summary>
    /// Получить список задач по заданному условию
    /// </summary>
    /// <param name="predicate">Условие поиска задач</param>
    /// <param name="options">Дополнительные опции</param>
    public static List<string> FindJobs(Func<KeyValuePair<string, JobDto>, bool> predicate, JobSearchOptions? options = null) {
        // Null options mean all three states and the default queue.
        options ??= JobSearchOptions.Default;

        IMonitoringApi monitoringApi = JobStorage.Current.GetMonitoringApi();
        List<string> jobs = [];

        foreach (JobState state in options.States) {
            IEnumerable<KeyValuePair<string, JobDto>> jobsByState = GetJobsByState(monitoringApi, state, options.QueueName);

            foreach (KeyValuePair<string, JobDto> job in jobsByState) {
                if (predicate(job)) {
                    jobs.Add(job.Key);
                }
            }
        }

        // Distinct removes an id listed under more than one state, such as a job that moved
        // between two listing calls, or an id seen again under a repeated state.
        return jobs.Distinct().ToList();
    }

    /// <summary>
    /// Проверить существование задач по указанному условию
    /// </summary>
    /// <param name="predicate">Условие поиска задач</param>
    /// <param name="options">Дополнительные опции</param>
    public static bool HasJobs(Func<KeyValuePair<string, JobDto>, bool> predicate, JobSearchOptions? options = null) {
        List<string> jobs = FindJobs(predicate, options);

        return jobs.Any();
    }

    /// <summary>
    /// Each listing is read from offset 0 up to int.MaxValue items, so the whole state is scanned;
    /// the queue name matters only for Enqueued, and null means Hangfire's default queue.
    /// </summary>
    private static IEnumerable<KeyValuePair<string, JobDto>> GetJobsByState(IMonitoringApi monitoringApi, JobState state, string? queueName) {
        return state switch {
            JobState.Processing => monitoringApi.ProcessingJobs(0, int.MaxValue).Select(j => new KeyValuePair<string, JobDto>(j.Key, new(j.Value.Job, j.Value.StartedAt))),
            JobState.Enqueued => monitoringApi.EnqueuedJobs(queueName ?? EnqueuedState.DefaultQueue, 0, int.MaxValue).Select(j => new KeyValuePair<string, JobDto>(j.Key, new(j.Value.Job, j.Value.EnqueuedAt))),
            JobState.Scheduled => monitoringApi.ScheduledJobs(0, int.MaxValue).Select(j => new KeyValuePair<string, JobDto>(j.Key, new(j.Value.Job, j.Value.EnqueueAt))),
            _ => throw new NotImplementedException(nameof(state))
        };
    }

    /// <summary>
    /// Удаляет все задачи, которые соответствуют условию поиска
    /// </summary>
    /// <param name="predicate">Условие поиска задач</param>
    /// <param name="options">Дополнительные опции</param>
    /// <returns>Количество отмененных задач</returns>
    public static JobCancellationResult CancelJobs(Func<KeyValuePair<string, JobDto>, bool> predicate, JobSearchOptions? options = null) {
        List<string> jobs = FindJobs(predicate, options);

        if (jobs.Count == 0) {
            // No matches give zero counts, which JobCancellationResult reports as a success.
            return new();
        }

        int deleteCounter = 0;

        // Удаляем задачи по идентификатору
        foreach (string id in jobs) {
            // Delete returns false when the job's state change was not applied; such ids count
            // toward the total but not toward the cancelled count.
            bool success = BackgroundJob.Delete(id);

            if (success) {
                ++deleteCounter;
            }
        }

        // Example: 3 matches with 2 successful deletions give Success false.
        return new() { CancelledCount = deleteCounter, TotalCount = jobs.Count };
    }
}

public class JobDto {
    public Job Job { get; }
    /// <summary>
    /// Holds StartedAt, EnqueuedAt or EnqueueAt, depending on the state the job was listed under.
    /// </summary>
    public DateTime? StateDate { get; }

    public JobDto(Job job, DateTime? stateDate) {
        Job = job;
        StateDate = stateDate;
    }
}

public class JobSearchOptions {
    /// <summary>
    /// Both presets create a new instance on every read, so changing a returned States list does
    /// not alter later defaults.
    /// </summary>
    public static JobSearchOptions Default => new();

    public static JobSearchOptions OnlyProcessingJobs => new() {
        States = [JobState.Processing]
    };

    public List<JobState> States { get; set; } = [JobState.Processing, JobState.Enqueued, JobState.Scheduled];

    public string? QueueName { get; set; }
}

public class JobCancellationResult {
    public bool Success => TotalCount == CancelledCount;

    public int CancelledCount { get; init; }
    public int TotalCount { get; init; }
}

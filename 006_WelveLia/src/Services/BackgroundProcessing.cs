/*
 * Schedules, triggers and inspects Hangfire jobs through its static RecurringJob and BackgroundJob
 * APIs and the current job storage, and clears Hangfire's lock table through the Entity Framework
 * context. Recurring jobs are addressed by their string id. AddOrUpdate registers a job with a
 * cron schedule. TriggerNow registers a job on demand when storage holds no creation time for it,
 * and refuses to start it while its last state is Processing. GetJobState reads that last state
 * back, and Enqueue runs a one-off job with no id.
 */
using System.Linq.Expressions;
using WelveLia.Common.Interfaces;
using WelveLia.Application.Exceptions.Concrete;
using Hangfire;
using Hangfire.Storage;
using Microsoft.EntityFrameworkCore;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Services.Interfaces;

namespace WelveLia.Services;

public class BackgroundProcessing : IBackgroundProcessing, IScopedService
{
    private readonly PSDatabaseContext _dbContext;

    public BackgroundProcessing(PSDatabaseContext dbContext)
    {
        _dbContext = dbContext;
    }

    public void AddOrUpdate(string jobId, Expression<Func<Task>> methodCall, string cronExpression, string timeZone, bool triggerNow)
    {
        var recurringJobOptions = new RecurringJobOptions();

        // A null or empty time zone leaves the options' default zone, while an id the system does
        // not know makes FindSystemTimeZoneById throw before anything is registered.
        if (!string.IsNullOrEmpty(timeZone))
        {
            recurringJobOptions.TimeZone = TimeZoneInfo.FindSystemTimeZoneById(timeZone);
        }

        RecurringJob.AddOrUpdate(jobId, methodCall, cronExpression, recurringJobOptions);

        if (triggerNow)
        {
            RecurringJob.TriggerJob(jobId);
        }
    }

    public void TriggerNow(string jobId, Expression<Func<Task>> methodCall)
    {
        var recurringJobOptions = new RecurringJobOptions();

        using var connection = JobStorage.Current.GetConnection();
        var currentJob = connection.GetRecurringJobs(new[] { jobId }).FirstOrDefault();

        // A job record without a creation time is first registered here with a fixed cron schedule
        // and default options, so that TriggerJob below has a job to start.
        if (currentJob.CreatedAt is null)
        {
            RecurringJob.AddOrUpdate(jobId, methodCall, "0 0 31 2 0", recurringJobOptions);
        }

        if (currentJob.LastJobState == "Processing")
        {
            throw new BackgroundJobIsAlreadyProcessingException();
        }

        RecurringJob.TriggerJob(jobId);
    }

    public void Enqueue(Expression<Func<Task>> methodCall)
    {
        BackgroundJob.Enqueue(methodCall);
    }

    public void TriggerExistJob(string jobId)
    {
        RecurringJob.TriggerJob(jobId);
    }

    public string GetJobState(string jobId)
    {
        using var connection = JobStorage.Current.GetConnection();
        var currentJob = connection.GetRecurringJobs(new[] { jobId }).FirstOrDefault();

        return currentJob.LastJobState;
    }

    public void RemoveIfExists(string jobId)
    {
        RecurringJob.RemoveIfExists(jobId);
    }

    public async Task CleanLocks()
    {
        // The PostgreSQL DO block truncates hangfire.lock only when to_regclass finds the table,
        // so it does not fail on a database without the Hangfire schema.
        await _dbContext.Database.ExecuteSqlRawAsync(@"DO $$ BEGIN
    IF to_regclass('hangfire.lock') IS NOT NULL THEN
        TRUNCATE hangfire.lock;
    END IF;
END $$;");
    }
}

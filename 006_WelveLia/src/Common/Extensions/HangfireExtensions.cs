using Hangfire.Common;
using Hangfire.Storage;
using Hangfire.Storage.Monitoring;

namespace WelveLia.Common.Extensions;

/// <summary>
/// Builds readable Hangfire job labels. The preferred form is "Type - Method" from the job's
/// method. For a job with no method, a recurring job's id with dots replaced by " - " is used, and
/// otherwise the label is empty.
/// </summary>
public static class HangfireExtensions
{
    public static string? GetJobFullName(this IMonitoringApi api, string jobId)
    {
        // A job id unknown to the monitoring API gives null details, so the result is null.
        return api.JobDetails(jobId) is { } details ? GetJobFullName(details) : null;
    }
    
    public static string? GetJobFullName(this Job? job)
    {
        // ReflectedType is the type the method was looked up on, which can differ from the type
        // that declares it.
        if (job?.Method is { Name: { } methodName, ReflectedType.Name: { } typeName })
        {
            return $"{typeName} - {methodName}";
        }

        return null;
    }
    
    public static string GetJobFullName(this JobDetailsDto details)
    {
        var result = GetJobFullName(details.Job);

        if (result is not null)
        {
            return result;
        }

        if (details.Properties.TryGetValue("RecurringJobId", out var recurringJobId))
        {
            // For example "Reports.Daily" becomes "Reports - Daily".
            return string.Join(" - ", recurringJobId.Split('.'));
        }

        return string.Empty;
    }
}

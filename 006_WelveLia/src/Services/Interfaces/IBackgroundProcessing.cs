using WelveLia.Common.Interfaces;
using System.Linq.Expressions;
using System.Threading.Tasks;
using WelveLia.Application.DTOs.Gpt;

namespace WelveLia.Services.Interfaces;

public interface IBackgroundProcessing : IScopedService
{
    /// <param name="jobId">Unique Job ID</param>
    /// <param name="methodCall">Method call</param>
    /// <param name="cronExpression">'0 9 29 2-12 5' represents every 5th day-of-week (Friday) at 09:00 from February to December every year It is supposed to handle cases like Friday the 13th.
    /// expression fields(',' list separator, '*' any value, '-' range, '/' step values):
    /// [second] [minute] [hour] [day-of-month] [month] [day-of-week] [year]</param>
    /// <param name="timeZone">
    /// 1) in Windows '(UTC+03:00) Moscow, St. Petersburg, Volgograd' in Linux 'TZ=Europe/Moscow'. 
    /// 2) In other cases use Cron.AddHours to move the trigger time
    /// </param>
    void AddOrUpdate(string jobId, Expression<Func<Task>> methodCall, string cronExpression,
        string timeZone, bool triggerNow);

    /// <summary>
    /// Starts jobId at once with the given method call.
    /// </summary>
    void TriggerNow(string jobId, Expression<Func<Task>> methodCall);

    /// <summary>
    /// State is returned as a string, not an enum.
    /// </summary>
    string GetJobState(string jobId);

    /// <summary>
    /// An unknown jobId is not an error here.
    /// </summary>
    void RemoveIfExists(string jobId);

    /// <summary>
    /// Unlike TriggerNow, this takes no method call, so the job must already be registered.
    /// </summary>
    void TriggerExistJob(string jobId);

    /// <summary>
    /// Fire-and-forget: no job id is passed in or returned.
    /// </summary>
    void Enqueue(Expression<Func<Task>> methodCall);

    /// <summary>
    /// The only async member of this interface.
    /// </summary>
    Task CleanLocks();
}

/*
 * Declares adding or updating a cron job by id and removing one, each reporting its outcome as an
 * IOperationResult.
 */
using System.Linq.Expressions;
using WelveLia.Shared.Operations;

namespace WelveLia.Services.Interfaces;

public interface ILdapCronSettingsService
{
    IOperationResult AddOrUpdateCronJob(string jobId, Expression<Func<Task>> methodCall, string expression, string timeZone,
        bool isEnabled);

    IOperationResult RemoveIfExistCronJob(string jobId);
}

/*
 * Wraps an IBackgroundProcessing scheduler to register, replace or remove recurring jobs by id.
 * Every exception is returned as an error OperationResult instead of propagating.
 */
using System;
using System.Threading.Tasks;
using System.Linq.Expressions;

using WelveLia.Common.Interfaces;
using WelveLia.Services.Interfaces;
using WelveLia.Shared.Operations;



namespace WelveLia.Services
{
	public sealed class LdapCronSettingsService : ILdapCronSettingsService, IScopedService
	{
		private readonly IBackgroundProcessing _backgroundProcessing;
		public LdapCronSettingsService(IBackgroundProcessing backgroundProcessing)
		{
				_backgroundProcessing = backgroundProcessing;
		}

		/// <summary>
		/// An enabled job is added or replaced with the given cron expression and time zone. A
		/// disabled one is removed, so switching isEnabled off deletes the schedule rather than
		/// pausing it.
		/// </summary>
		public IOperationResult AddOrUpdateCronJob(string jobId, Expression<Func<Task>> methodCall,string expression, string timeZone, bool isEnabled)
		{
			try
            {
                if (isEnabled)
                    _backgroundProcessing.AddOrUpdate(jobId, methodCall, expression, timeZone, false);
                else
                    _backgroundProcessing.RemoveIfExists(jobId);

                return OperationResult.Success();
            }
            catch (Exception e)
			{
				return OperationResult.Error(e);
			}
		}

		public IOperationResult RemoveIfExistCronJob(string jobId)
		{
			try
			{
				_backgroundProcessing.RemoveIfExists(jobId);

				return OperationResult.Success();
			}
			catch (Exception e)
			{
				return OperationResult.Error(e);
			}
		}
	}
}

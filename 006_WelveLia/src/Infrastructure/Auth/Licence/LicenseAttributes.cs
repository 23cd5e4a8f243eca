/*
 * Declares attributes that gate controller actions on licensing. The two AuthorizeAttribute
 * subclasses only set a policy name, which the policy provider turns into a license requirement.
 * RequireLicensedBusinessProcessAttribute installs an action filter that finds the action
 * parameter marked with LicenseEntityIdAttribute and reads its Guid argument. It asks the license
 * availability service whether that business process is blocked and answers 403 with a fixed error
 * body if so. The exception filter maps a BusinessProcessLicenseNotAssignedException raised later
 * in the action to that same 403 body, so clients get one response shape from both paths.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Filters;
using WelveLia.AI.Services.BusinessProcesses;

namespace WelveLia.Infrastructure.Auth.Licence;

[AttributeUsage(AttributeTargets.Class)]
public sealed class HandleBusinessProcessLicenseExceptionAttribute : ExceptionFilterAttribute
{
    public override void OnException(ExceptionContext context)
    {
        // Other exceptions are left unhandled, so the normal pipeline still sees them.
        if (context.Exception is not BusinessProcessLicenseNotAssignedException)
        {
            return;
        }

        context.Result = RequireLicensedBusinessProcessAttribute.CreateLicenseNotAssignedResult();
        context.ExceptionHandled = true;
    }
}

public class BaseLicensedResource : AuthorizeAttribute
{
    public const string POLICY = "LicensedRequirement";
    public BaseLicensedResource() => Policy = POLICY;
}

public class ProLicensedResource : AuthorizeAttribute
{
    public const string POLICY = "ProLicensedRequirement";
    public ProLicensedResource() => Policy = POLICY;
}

[AttributeUsage(AttributeTargets.Parameter)]
public sealed class LicenseEntityIdAttribute : Attribute
{
}

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
public sealed class RequireLicensedBusinessProcessAttribute : TypeFilterAttribute
{
    public RequireLicensedBusinessProcessAttribute()
        : base(typeof(RequireLicensedBusinessProcessFilter))
    {
    }

    internal static ObjectResult CreateLicenseNotAssignedResult()
    {
        return new ObjectResult(new
        {
            error = "Лицензия не назначена",
            code = "BusinessProcessLicenseNotAssigned"
        })
        {
            StatusCode = StatusCodes.Status403Forbidden
        };
    }

    /// <summary>
    /// Created per action through TypeFilterAttribute, so its constructor argument comes from
    /// dependency injection.
    /// </summary>
    private sealed class RequireLicensedBusinessProcessFilter(IBusinessProcessLicenseAvailability licenseAvailability)
        : IAsyncActionFilter
    {
        public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
        {
            var isLicenseBlocked = await IsLicenseBlockedAsync(context);

            if (isLicenseBlocked)
            {
                context.Result = CreateLicenseNotAssignedResult();
                return;
            }

            await next();
        }

        private async Task<bool> IsLicenseBlockedAsync(ActionExecutingContext context)
        {
            var licenseEntityParameter = context.ActionDescriptor.Parameters
                .OfType<ControllerParameterDescriptor>()
                .FirstOrDefault(parameter => parameter.ParameterInfo.IsDefined(typeof(LicenseEntityIdAttribute), inherit: false));

            // If there is no marked parameter, no bound argument, or no Guid value, the action
            // runs unchecked; a nullable Guid that is null also fails the pattern.
            if (licenseEntityParameter is null
                || !context.ActionArguments.TryGetValue(licenseEntityParameter.Name, out var licenseEntityValue)
                || licenseEntityValue is not Guid businessProcessId)
            {
                return false;
            }

            var blockedBusinessProcessIds = await licenseAvailability.GetBlockedAsync(
                new[] { businessProcessId },
                context.HttpContext.RequestAborted);

            // The availability service takes a batch; here the batch holds one id, so the action
            // is blocked only if that id comes back.
            return blockedBusinessProcessIds.Contains(businessProcessId);
        }
    }
}

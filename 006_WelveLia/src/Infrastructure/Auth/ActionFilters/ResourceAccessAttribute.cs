/*
 * Action filter that collects resource ids for one request and lets the action run only when
 * IAccessEvaluationService grants the configured role on all of them for the configured resource
 * type. Ids come first from action arguments that are resource requests. When none are found, they
 * come from route or query values of parameters marked with ResourceIdAttribute. No ids, or a
 * refused check, ends the request with 403.
 */
using System.Reflection;
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Primitives;
using WelveLia.Application.Interfaces.Core.Security;
using WelveLia.Domain.Common.Interfaces;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.Shared.Enums;
using WelveLia.Shared.Extensions;

namespace WelveLia.Infrastructure.Auth.ActionFilters
{
    public class ResourceAccessAttribute : ActionFilterAttribute
    {
        private readonly AccessRuleResourceType _resourceType;
        private readonly AccessRole _accessRole;

        public ResourceAccessAttribute(AccessRuleResourceType resourceType, AccessRole accessRole)
        {
            _resourceType = resourceType;
            _accessRole = accessRole;
        }

        public override async Task OnActionExecutionAsync(ActionExecutingContext context,
            ActionExecutionDelegate next)
        {
            var user = context.HttpContext.User;
            var accessResourceService = (IAccessEvaluationService?)context.HttpContext.RequestServices.GetService(typeof(IAccessEvaluationService));
            var localizer = (IStringLocalizer<SharedResource>?)context.HttpContext.RequestServices.GetService(typeof(IStringLocalizer<SharedResource>));

            //actual resource ids
            var resourceIds = new List<string>();

            foreach (var argPair in context.ActionArguments)
            {
                var arg = argPair.Value;

                // An argument that matches either case skips the IHasResourceRequests check below,
                // so each argument contributes through one path only.
                switch (arg)
                {
                    case IResourceRequest resourceRequest:
                        resourceIds.Add(resourceRequest.GetResourceId());
                        continue;
                    case IEnumerable<IResourceRequest> resourceRequests:
                        foreach (var request in resourceRequests)
                        {
                            resourceIds.Add(request.GetResourceId());
                        }

                        continue;
                }

                if (arg is IHasResourceRequests r)
                {
                    foreach (var request in r.GetResourceRequests())
                    {
                        resourceIds.Add(request.GetResourceId());
                    }
                }
            }

            // Route and query values are searched only when no argument gave an id, so the two
            // sources are never mixed.
            if (!resourceIds.Any())
            {
                ////trying to find resource id by resource id key inside route data
                var action = (context.ActionDescriptor as ControllerActionDescriptor)?.MethodInfo;
                if (action is not null)
                {
                    IEnumerable<ParameterInfo> actionParameters = action.GetParameters();

                    foreach (var parameter in actionParameters.Where(x => Attribute.GetCustomAttribute(x, typeof(ResourceIdAttribute)) != null))
                    {
                        var foundIds = new List<string>();

                        // A route value wins over a query value of the same name. The query may
                        // give several values, for example ?id=1&id=2, and all of them are
                        // collected.
                        if (context.RouteData.Values.TryGetValue(parameter.Name, out var routeValue))
                        {
                            foundIds.Add(routeValue?.ToString());
                        }
                        else if (context.HttpContext.Request.Query.ContainsKey(parameter.Name))
                        {
                            StringValues queryValues = context.HttpContext.Request.Query[parameter.Name];

                            if (queryValues.Any())
                            {
                                foundIds.AddRange(queryValues);
                            }
                        }

                        if (foundIds.Any())
                        {
                            foreach (var foundId in foundIds)
                            {
                                // Only values that parse as a Guid or an int are kept, and they
                                // are normalized. "007" becomes "7", and a Guid is written in its
                                // lowercase hyphenated form. Null, empty or other values are
                                // dropped.
                                if (Guid.TryParse(foundId, out var guid))
                                {
                                    resourceIds.Add(guid.ToString());
                                }
                                else if (int.TryParse(foundId, out var id))
                                {
                                    resourceIds.Add(id.ToString());
                                }
                            }
                        }
                    }
                }
            }

            // Missing ids are treated as a refusal, not as unrestricted access.
            if (resourceIds.IsEmpty())
            {
                context.Result = CreateForbiddenResult(localizer["AccessDenied"].ToString());
                return;
            }

            // All ids go to the service in one call, together with the request's abort token.
            if (!await accessResourceService.AreResourcesAccessible(new UserDto(user), _resourceType, _accessRole, resourceIds, context.HttpContext.RequestAborted))
            {
                context.Result = CreateForbiddenResult(localizer["AccessDenied"].ToString());
                return;
            }

            await next();
        }

        private static IActionResult CreateForbiddenResult(string message)
        {
            return new JsonResult(new { error = message }) { StatusCode = StatusCodes.Status403Forbidden };
        }
    }

    /// <summary>
    /// The attribute is used as a marked parameter of an apicontroller marking it as a resource id
    /// </summary>
    [AttributeUsage(AttributeTargets.Parameter)]
    public class ResourceIdAttribute : Attribute
    {
    }
}

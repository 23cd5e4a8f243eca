/*
 * Action filter that lets a controller or action run only when a named feature is in the list from
 * the system static rules service, which is resolved from the current request's services.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using WelveLia.Services.Interfaces;

namespace WelveLia.Infrastructure.Features;

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = false)]
public sealed class RequireFeatureAttribute : ActionFilterAttribute
{
    private readonly string _feature;

    public RequireFeatureAttribute(string feature)
    {
        _feature = feature;
    }

    public override void OnActionExecuting(ActionExecutingContext context)
    {
        var systemStaticRulesService = context.HttpContext.RequestServices.GetRequiredService<ISystemStaticRulesService>();
        var features = systemStaticRulesService.GetFeatures() ?? Array.Empty<string>();

        // A missing feature yields 404 rather than 403, and setting Result stops the action from
        // running; a null feature list counts as empty, so every gated endpoint is hidden.
        if (!features.Contains(_feature))
        {
            context.Result = new NotFoundResult();
        }
    }
}

using WelveLia.Localization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.DataAnnotations;

namespace WelveLia.Common.Extensions;

public static class MvcServiceExtensions
{
    public static IServiceCollection AddMvcSetup(this IServiceCollection services)
    {
        // The request models mark no optional field nullable (the recorder's register, authorize and task-record
        // bodies leave some out): only their validation attributes make a field required.
        services.AddControllers(o => o.SuppressImplicitRequiredAttributeForNonNullableReferenceTypes = true)
           .AddJsonOptions(o =>
           {
               // A repeated reference is written as null instead of throwing on navigation cycles.
               o.JsonSerializerOptions.ReferenceHandler = System.Text.Json.Serialization.ReferenceHandler.IgnoreCycles;
           })
           .AddDataAnnotationsLocalization(options => options.DataAnnotationLocalizerProvider = (type, factory) => factory.Create(typeof(SharedResource)))
           .AddViewLocalization();

        return services;
    }
}

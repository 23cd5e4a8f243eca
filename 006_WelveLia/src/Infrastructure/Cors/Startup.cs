/*
 * Defines one named CORS policy and applies it in the request pipeline. The shared constant keeps
 * the name registered in AddCorsPolicy the same as the one UseCorsPolicy passes.
 */
namespace WelveLia.Infrastructure.Cors
{
    
    

    using Microsoft.AspNetCore.Builder;
    using Microsoft.Extensions.Configuration;
    using Microsoft.Extensions.DependencyInjection;

    internal static class Startup
    {
        private const string CorsPolicy = "CorsPolicy";

        internal static IServiceCollection AddCorsPolicy(
            this IServiceCollection services,
            IConfiguration config)
        {
            return services.AddCors(opt => opt.AddPolicy(CorsPolicy, policy =>
            {
                // The predicate accepts every origin by echoing it back, which can be combined
                // with AllowCredentials where AllowAnyOrigin cannot. Content-Disposition is
                // exposed so browser scripts can read download file names.
                policy.AllowAnyMethod()
                      .AllowAnyHeader()
                      .SetIsOriginAllowed(_ => true)
                      .AllowCredentials()
                      .WithExposedHeaders("Content-Disposition");
            }));
        }

        internal static IApplicationBuilder UseCorsPolicy(
            this IApplicationBuilder app)
        {
            return app.UseCors(CorsPolicy);
        }
    }

}

/*
 * Reads allowed CORS origins from configuration, registers them as one named policy, and applies
 * that policy to the request pipeline. AddCorsPolicy has to run during service registration so
 * that UseCorsPolicy can refer to the policy by its name.
 */
namespace WelveLia.Infrastructure.Cors
{
    
    

    using System.Linq;
    using Microsoft.AspNetCore.Builder;
    using Microsoft.Extensions.Configuration;
    using Microsoft.Extensions.DependencyInjection;

    internal static class Startup
    {
        /// <summary>
        /// The same name links registration and use, so both methods must keep it.
        /// </summary>
        private const string CorsPolicy = "CorsPolicy";

        internal static IServiceCollection AddCorsPolicy(
            this IServiceCollection services,
            IConfiguration config)
        {
            // Blank or whitespace entries are dropped, so an empty section yields no allowed
            // origins.
            string[] origins = config.GetSection("CorsSettings:Origins").GetChildren()
                .Select(c => c.Value)
                .Where(v => !string.IsNullOrWhiteSpace(v))
                .Select(v => v!)
                .ToArray();

            return services.AddCors(opt => opt.AddPolicy(CorsPolicy, policy =>
            {
                // Credentials need origins listed explicitly, and exposing Content-Disposition
                // lets browser scripts read it.
                policy.AllowAnyMethod()
                      .AllowAnyHeader()
                      .WithOrigins(origins)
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

/*
 * An internal extension method that registers the unit of work and the repositories with scoped
 * lifetime, so each scope gets its own instances. Two data set types map to their own repository
 * classes, while DataSetField and OrganizationalStructure use the generic repository. The map
 * repository is registered under its own interface. The discards drop the collection each call
 * returns, and the method returns the same collection so calls can be chained.
 */
using Microsoft.Extensions.DependencyInjection;
using WelveLia.Application.Interfaces;
using WelveLia.Application.Interfaces.ProcessModeling.Map;
using WelveLia.Domain.Common.Interfaces;
using WelveLia.Domain.ProcessModeling.Entities.DataSets;
using WelveLia.Domain.ProcessModeling.Entities.OHS;

namespace WelveLia.Infrastructure.Repositories
{
    public static class Startup
    {
        internal static IServiceCollection AddRepositories(
            this IServiceCollection services)
        {
          
            _ = services.AddScoped<IUnitOfWork, UnitOfWork>();


            _ = services.AddScoped<IRepository<DataSet>, DataSetRepository>();
            _ = services.AddScoped<IRepository<DataSetField>, Repository<DataSetField>>();
            _ = services.AddScoped<IRepository<OrganizationalStructure>, Repository<OrganizationalStructure>>();
            _ = services.AddScoped<IRepository<DataSetRelationship>, DataSetRelationshipRepository>();

            _ = services.AddScoped<IMapRepository, MapRepository>();
            return services;
        }
    }
}

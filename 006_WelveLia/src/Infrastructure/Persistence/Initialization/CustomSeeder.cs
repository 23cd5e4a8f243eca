/*
 * Base class for pluggable seeding steps. The runner collects the instances, sorts them by
 * ascending Priority and awaits InitializeAsync on each one with the main database context.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Services.Interfaces;

namespace WelveLia.Infrastructure.Persistence.Initialization
{
    public abstract class CustomSeeder : ICustomSeeder
    {
        public IServiceProvider ServiceProvider { get; }
        /// <summary>
        /// Lower values run earlier. Equal priorities have no guaranteed order, because the runner
        /// uses List.Sort, which is not stable.
        /// </summary>
        public int Priority { get; set; }
        protected PSDatabaseContext Db { get; set; }
        protected readonly ILogger Logger;
        protected ISystemStaticRulesService StaticRulesService;
        protected readonly IStringLocalizer<SharedResource> LocalizerShared;        

        protected CustomSeeder(ILogger logger, PSDatabaseContext dbContext, IServiceProvider serviceProvider, ISystemStaticRulesService staticRulesService, IStringLocalizer<SharedResource> localizerShared)
        {
            ServiceProvider = serviceProvider;
            Logger = logger;
            StaticRulesService = staticRulesService;
            LocalizerShared = localizerShared;
        }

        /// <summary>
        /// Receives the context passed to RunSeedersAsync. An exception thrown here is logged by
        /// the runner, and the next seeder still runs.
        /// </summary>
        public abstract Task InitializeAsync(PSDatabaseContext masterDbContext, CancellationToken cancellationToken);
    }    
}

using System;
using WelveLia.Application.Common.Caching;
using WelveLia.Domain.ProcessModeling.Enums;
using WelveLia.Services;
using WelveLia.Services.Core.AccessRules;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;

namespace WelveLia.Application.Handlers.DataHandlers
{
    /// <summary>
    /// Base class for all data source handler classes (files, database). Contains methods that can be used
    /// with all types of data sources.
    /// </summary>
    public abstract class AbstractDataHandler
    {

        /// <summary>
        /// Main service for **DataSet** entities. Provides CRUD operations.
        /// </summary>
        protected DataSetsService DataSetsService { get; set; }

        /// <summary>
        /// Main service for **Credentials** entities. Provides CRUD operations.
        /// </summary>
        protected CredentialsService CredentialsService { get; set; }

        /// <summary>
        /// Main service for **File** entities. Provides CRUD operations.
        /// </summary>
        protected FilesService FilesService { get; set; }

        /// <summary>
        /// Localizer uses to translate client messages.
        /// </summary>
        protected IStringLocalizer<SharedResource> Localizer { get; set; }

        /// <summary>
        /// _Logger_.
        /// </summary>
        protected ILogger<DataSetsService> Logger { get; set; }

        /// <summary>
        /// Additional logging factory (used by file handlers to work with 3rd party libraries).
        /// </summary>
        protected ILoggerFactory LoggerFactory { get; set; }

        /// <summary>
        /// __appsettings.json__ configuration file. Used for connection strings or user secret values.
        /// </summary>
        protected IConfiguration Configuration { get; set; }

        /// <summary>
        /// Stores DataSets that are being processed for a longer period of time. Stored file should be be deleted
        /// after its content is returned, because it's no longer needed, but for long published processes, that
        /// contain connectors that take long time to load, its not acceptable.
        /// </summary>
        protected ICacheService MemoryCache { get; set; }

        /// <summary>
        /// Absolute expiration of cached entries in minutes (defaults to 5).
        /// </summary>
        protected int CacheAbsoluteExpirationInMinutes { get; set; }

        /// <summary>
        /// DataHandlerHelper picks handlers by this value and takes the first match, so each
        /// concrete handler should return a distinct type.
        /// </summary>
        public abstract DataSourceType Type { get; }

        /// <summary>
        /// Handlers are built through their parameterless constructor with no services set, so this
        /// must run before any other member is used, including on every instance returned by Copy.
        /// </summary>
        public void InitializeHandler(DataSetsService dataSetsService, CredentialsService credentialsService,
            FilesService filesService,
            IStringLocalizer<SharedResource> localizer, ILogger<DataSetsService> logger,
            IConfiguration configuration,
            ILoggerFactory loggerFactory, ICacheService memoryCache)
        {
            DataSetsService = dataSetsService;
            CredentialsService = credentialsService;
            FilesService = filesService;
            Localizer = localizer;
            Logger = logger;
            Configuration = configuration;
            LoggerFactory = loggerFactory;
            MemoryCache = memoryCache;
            // Falls back to 5 when the key is missing or not an integer, e.g. "10" gives 10 and
            // "abc" gives 5.
            CacheAbsoluteExpirationInMinutes = Int32.TryParse(Configuration["CacheAbsoluteExpirationInMinutes"], out int val) ? val : 5;

        }


        /// <summary>
        /// Returns a new, uninitialized instance of the same concrete type rather than copying
        /// state. The subclass needs a public parameterless constructor, because GetConstructor
        /// with EmptyTypes finds only public ones.
        /// </summary>
        internal AbstractDataHandler Copy()
        {
            var type = this.GetType();
            var emptyConstructor = type.GetConstructor(System.Type.EmptyTypes);
            return (AbstractDataHandler)emptyConstructor.Invoke(null);
        }
    }
}

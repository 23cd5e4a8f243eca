/*
 * Builds a data handler for a data source type and initializes it with the services this class
 * receives through its constructor. GetDataHandler looks up a handler through DataHandlerHelper
 * and initializes it. GetDataSourceHandler builds on GetDataHandler and also requires the handler
 * to implement IDataSource.
 */
using WelveLia.Application.Common.Caching;
using WelveLia.Domain.ProcessModeling.Enums;
using WelveLia.Application.Handlers.DataHandlers;
using WelveLia.Domain.ProcessModeling;
using WelveLia.Services.Core.AccessRules;
using Mapster;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;

namespace WelveLia.Services;

public class DataSetsService
{
    private const int CHECK_QUERY_DEFAULT = 100;

    private readonly CredentialsService _credentialsService;
    private readonly FilesService _filesService;
    private readonly IStringLocalizer<SharedResource> _localizer;
    private readonly ILogger<DataSetsService> _logger;
    private readonly IConfiguration _configuration;
    /// <summary>
    /// Protected, unlike the other fields, so derived classes can use it directly.
    /// </summary>
    protected readonly ILoggerFactory LoggerFactory;
    private readonly ICacheService _cache;

    public DataSetsService(CredentialsService credentialsService, FilesService filesService, IStringLocalizer<SharedResource> localizer, ILogger<DataSetsService> logger, IConfiguration configuration, ILoggerFactory loggerFactory, ICacheService cache)
    {
        _credentialsService = credentialsService;
        _filesService = filesService;
        _localizer = localizer;
        _logger = logger;
        _configuration = configuration;
        LoggerFactory = loggerFactory;
        _cache = cache;
    }

    public AbstractDataHandler GetDataHandler(DataSourceType dataSourceType)
    {
        var dataHandler = DataHandlerHelper.GetDataHandlerByType(dataSourceType);
        // The handler receives this service plus every injected dependency before it is returned,
        // so callers never get an uninitialized handler.
        dataHandler.InitializeHandler(this, _credentialsService, _filesService, _localizer, _logger, _configuration, LoggerFactory, _cache);

        return dataHandler;
    }
    
    public IDataSource GetDataSourceHandler(DataSourceType dataSourceType)
    {
        AbstractDataHandler dataHandler = GetDataHandler(dataSourceType);
        // The pattern both tests and casts. Any handler type without IDataSource raises a plain
        // Exception instead of returning null.
        if (dataHandler is not IDataSource dataSource)
        {
            throw new Exception("Specified data type cannot be used as a data source");
        }
        
        return dataSource;
    }
}

/*
 * Keeps a database context and a logger, both handed in through the constructor and held in
 * read-only fields for the service's lifetime.
 */
using System.Text.Json;
using WelveLia.Infrastructure.Persistence.Context;

namespace WelveLia.Services;

public class ProcessTemplateService
{
    private readonly PSDatabaseContext _dbContext;
    private readonly Microsoft.Extensions.Logging.ILogger<WelveLia.Application.DTOs.Core.Identity.IUsersService> _logger;

    /// <summary>
    /// Stores both arguments as given; nothing else is set up here.
    /// </summary>
    public ProcessTemplateService(
        PSDatabaseContext dbContext,
        Microsoft.Extensions.Logging.ILogger<WelveLia.Application.DTOs.Core.Identity.IUsersService> logger)
    {
        _dbContext = dbContext;
        _logger = logger;
    }
}

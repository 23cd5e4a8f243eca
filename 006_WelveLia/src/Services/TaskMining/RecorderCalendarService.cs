/*
 * Declares the dependencies shared by every part of the recorder calendar service. All parts work
 * on the one PSDatabaseContext, registering changes and saving once per public operation. Auditing
 * goes through ISecurityAuditService, and time comes from IDateTimeProvider except where a part
 * reads the system clock directly.
 */
using System.Net.Http;
using Microsoft.Extensions.Logging;
using WelveLia.Application.Interfaces.Core.Utilits;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Services.Interfaces;
using WelveLia.Services.Interfaces.Audit;
using WelveLia.Services.TaskMining.Interfaces;

namespace WelveLia.Services.TaskMining;

public partial class RecorderCalendarService : IRecorderCalendarService
{
    /// <summary>
    /// Start of a recorder's first schedule version and lower bound of the external calendar sync
    /// window, so no earlier dates are covered.
    /// </summary>
    private static readonly DateOnly FirstScheduleValidFrom = new(2023, 1, 1);

    private readonly PSDatabaseContext _db;
    private readonly ISecurityAuditService _securityAuditService;
    private readonly IDateTimeProvider _dateTimeProvider;
    private readonly IFilesWithCacheService _filesWithCacheService;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<RecorderCalendarService> _logger;
    private readonly SignalRService _signalRService;

    public RecorderCalendarService(
        PSDatabaseContext db,
        ISecurityAuditService securityAuditService,
        IDateTimeProvider dateTimeProvider,
        IFilesWithCacheService filesWithCacheService,
        IHttpClientFactory httpClientFactory,
        ILogger<RecorderCalendarService> logger,
        SignalRService signalRService)
    {
        _db = db;
        _securityAuditService = securityAuditService;
        _dateTimeProvider = dateTimeProvider;
        _filesWithCacheService = filesWithCacheService;
        _httpClientFactory = httpClientFactory;
        _logger = logger;
        _signalRService = signalRService;
    }
}

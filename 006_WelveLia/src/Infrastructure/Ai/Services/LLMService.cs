using Microsoft.Extensions.Logging;
using WelveLia.AI.Services;
using WelveLia.Application.Interfaces.Ai;
using WelveLia.Application.Common.Caching;

namespace WelveLia.Infrastructure.Ai.Services;

/// <summary>
/// The LLM service by its concrete name (AutoEventNamingService asks for it): completions through the
/// runtime-configured provider, as <see cref="CachedLLMService"/> does.
/// </summary>
public class LLMService(
    IAiServiceFactory aiServiceFactory,
    ICacheService cacheService,
    IAiSettingsProvider aiSettingsProvider,
    ILogger<CachedLLMService> logger) : CachedLLMService(aiServiceFactory, cacheService, aiSettingsProvider, logger);

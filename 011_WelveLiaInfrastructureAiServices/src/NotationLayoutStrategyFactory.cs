using Microsoft.Extensions.Logging;
using WelveLia.Infrastructure.Ai.Services.Layout;

namespace WelveLia.Infrastructure.Ai.Services.Layout;

/// <summary>
/// Фабрика для создания стратегий раскладки в зависимости от нотации.
/// Следует принципам DI - инжектит необходимые зависимости в стратегии.
/// </summary>
public class NotationLayoutStrategyFactory
{
    private readonly ILoggerFactory _loggerFactory;
    private readonly IAutoEventNamingService _autoEventNamingService;
    private readonly IGatewayTypeRecommendationService _gatewayTypeService;
    private readonly IBoundaryEventNamingService _boundaryEventNamingService;

    public NotationLayoutStrategyFactory(
        ILoggerFactory loggerFactory,
        IAutoEventNamingService autoEventNamingService,
        IGatewayTypeRecommendationService gatewayTypeService,
        IBoundaryEventNamingService boundaryEventNamingService)
    {
        _loggerFactory = loggerFactory;
        _autoEventNamingService = autoEventNamingService;
        _gatewayTypeService = gatewayTypeService;
        _boundaryEventNamingService = boundaryEventNamingService;
    }

    /// <summary>
    /// Создает стратегию для указанной нотации.
    /// </summary>
    /// <param name="notation">Нотация процесса (bpmn, epc)</param>
    /// <returns>Стратегия раскладки для указанной нотации</returns>
    /// <exception cref="NotSupportedException">Если нотация не поддерживается</exception>
    public INotationLayoutStrategy Create(string notation)
    {
        // Null, empty or whitespace notation falls back to BPMN here, while IsSupported returns
        // false for the same input.
        if (string.IsNullOrWhiteSpace(notation))
        {
            // По умолчанию BPMN
            return CreateBpmnStrategy();
        }

        // Matching ignores case, so "BPMN" and "Epc" both resolve; any other value throws
        // NotSupportedException.
        return notation.ToLowerInvariant() switch
        {
            "bpmn" => CreateBpmnStrategy(),
            "epc" => CreateEpcStrategy(),
            _ => throw new NotSupportedException($"Нотация '{notation}' не поддерживается. Доступные нотации: BPMN, EPC")
        };
    }

    /// <summary>
    /// Проверяет, поддерживается ли указанная нотация.
    /// </summary>
    public bool IsSupported(string notation)
    {
        if (string.IsNullOrWhiteSpace(notation))
            return false;

        return notation.ToLowerInvariant() switch
        {
            "bpmn" or "epc" => true,
            _ => false
        };
    }

    /// <summary>
    /// Возвращает список поддерживаемых нотаций.
    /// </summary>
    public string[] GetSupportedNotations()
    {
        // A new array on every call, so callers can change it without affecting others. Keep it in
        // step with the switch arms in Create and IsSupported.
        return new[] { "bpmn", "epc" };
    }

    /// <summary>
    /// Every call builds a new strategy instance with its own typed logger; nothing is cached or
    /// shared between calls.
    /// </summary>
    private INotationLayoutStrategy CreateBpmnStrategy()
    {
        return new BpmnLayoutStrategy(
            _loggerFactory.CreateLogger<BpmnLayoutStrategy>(),
            _boundaryEventNamingService,
            true);
    }

    private INotationLayoutStrategy CreateEpcStrategy()
    {
        return new EpcLayoutStrategy(
            _loggerFactory.CreateLogger<EpcLayoutStrategy>(),
            _autoEventNamingService,
            _gatewayTypeService,
            _boundaryEventNamingService,
            null,
            null,
            true);
    }
}

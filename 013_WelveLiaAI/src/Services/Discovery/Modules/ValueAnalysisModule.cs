/*
 * Passes the traces and performance analysis from the discovery context to the value analysis
 * service, stores its result under value.analysis, and returns no signals.
 */
using WelveLia.Mining.Abstractions;
using WelveLia.Mining.Models;

namespace WelveLia.AI.Services.Discovery.Modules;

/// <summary>
/// Value analysis → Discovery. Читает трейсы и performance из контекста,
/// запускает ValueAnalysisService, результат кладёт в контекст.
/// </summary>
public sealed class ValueAnalysisModule(IValueAnalysisService valueAnalysisService) : IDiscoveryModule
{
    public string Name => "ValueAnalysis";
    public string Purpose => "Квантификация времени под риском: узкие места и повторы (доработка)";
    public IReadOnlyList<string> ReactsTo => ["MiningCompleted"];

    public IReadOnlyList<string> Produces => [];

    public Task<IReadOnlyList<Signal>> ProcessAsync(Signal signal, DiscoveryContext context, CancellationToken cancellationToken)
    {
        var traces = context.Get<IReadOnlyList<EventTrace>>("mining.traces");
        var performance = context.Get<PerformanceAnalysisResult>("mining.performanceAnalysis");

        // Both inputs are required; if either is missing or there are no traces, the service is
        // not called and value.analysis is left unchanged.
        if (traces is null or { Count: 0 } || performance is null)
            return Task.FromResult<IReadOnlyList<Signal>>(Array.Empty<Signal>());

        var result = valueAnalysisService.Analyze(traces, performance);
        context.Set("value.analysis", result);

        return Task.FromResult<IReadOnlyList<Signal>>(Array.Empty<Signal>());
    }
}

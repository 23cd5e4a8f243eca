/*
 * Registers the process-mining algorithms and analysis services in the dependency injection
 * container, every one of them as a singleton. The host calls this once at startup. After that,
 * each type is created once per root provider and shared by all consumers.
 */
using Microsoft.Extensions.DependencyInjection;
using WelveLia.Mining.Abstractions;
using WelveLia.Mining.Algorithms;
using WelveLia.Mining.Services;

namespace WelveLia.BusinessLayers.Mining;

/// <summary>
/// Регистрация сервисов слоя WelveLia.Mining.
/// <code>services.AddProcessMining();</code>
/// </summary>
public static class MiningServiceRegistration
{
    /// <summary>
    /// Returns the same collection it was given, so the call can be chained with other
    /// registrations.
    /// </summary>
    public static IServiceCollection AddProcessMining(this IServiceCollection services)
    {
        // === Алгоритмы без состояния (singletons) ===
        services.AddSingleton<DfgBuilder>();
        // These algorithm classes are registered without an interface, so consumers must ask for
        // the concrete class.
        services.AddSingleton<HeuristicMiner>();
        services.AddSingleton<InductiveMiner>();
        services.AddSingleton<ProcessTreeToPetriNet>();
        services.AddSingleton<ProcessTreeToBpmn>();
        services.AddSingleton<TokenReplayChecker>();
        services.AddSingleton<AlignmentChecker>();
        services.AddSingleton<VariantExtractor>();

        // === Сервисы (singletons) ===
        services.AddSingleton<IMiningDiscoveryService, MiningDiscoveryService>();
        // Services are resolved through their interfaces. If an interface is registered again
        // elsewhere, a single resolution returns the last registration.
        services.AddSingleton<IConformanceService, ConformanceService>();
        services.AddSingleton<IVariantAnalysisService, VariantAnalysisService>();

        // === Перспективная аналитика ===
        services.AddSingleton<IResourceAnalysisService, ResourceAnalysisService>();
        // Every entry is a singleton, so constructor dependencies must not be scoped. Otherwise
        // resolution fails when scope validation is enabled.
        services.AddSingleton<IPerformanceAnalysisService, PerformanceAnalysisService>();
        services.AddSingleton<IValueAnalysisService, ValueAnalysisService>();
        services.AddSingleton<IKpiEvaluationService, KpiEvaluationService>();
        services.AddSingleton<ICaseRiskService, CaseRiskService>();
        services.AddSingleton<IForwardForecastService, ForwardForecastService>();

        // === Предиктивно-прескриптивный конвейер ===
        services.AddSingleton<IPrescriptiveService, PrescriptiveService>();
        services.AddSingleton<IWhatIfService, WhatIfService>();

        // === Стабильность раскладки ===
        services.AddSingleton<IStableLayoutService, StableLayoutService>();

        // Handing back the same instance keeps the fluent registration style.
        return services;
    }
}

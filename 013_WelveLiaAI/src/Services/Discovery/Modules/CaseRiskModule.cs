/*
 * Scores how risky the still-running cases are once mining completes. It reads the traces and the
 * completeness report from the shared DiscoveryContext, splits cases into finished reference
 * traces and running ones, and looks up the case-duration SLA target. Two quality gates then each
 * train an ML candidate on the earlier part of the reference traces and compare it with an
 * empirical baseline on the held-out rest. Where ML wins, its per-case values become overrides for
 * caseRiskService.Score. The scored result goes to "risk.cases" and the comparison to
 * "predictive.backtest"; no signals are returned.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using WelveLia.AI.Persistence;
using WelveLia.AI.Services.Discovery;
using WelveLia.AI.Services.Discovery.Ml;
using WelveLia.Mining.Abstractions;
using WelveLia.Mining.Algorithms;
using WelveLia.Mining.Models;
using WelveLia.Mining.Models.Backtest;
using WelveLia.Mining.Models.Risk;

namespace WelveLia.AI.Services.Discovery.Modules;

/// <summary>
/// Output travels only through context keys, which is why Produces is empty while the module still
/// reacts to MiningCompleted.
/// </summary>
public sealed class CaseRiskModule(
    AiDbContext dbContext,
    ICaseRiskService caseRiskService,
    IMlRiskPredictor mlRiskPredictor,
    IMlBreachClassifier mlBreachClassifier,
    ILogger<CaseRiskModule> logger) : IDiscoveryModule
{
    public string Name => "CaseRisk";

    public string Purpose => "Скоринг риска живых кейсов: прогноз остатка и вероятность нарушить SLA";

    public IReadOnlyList<string> ReactsTo => ["MiningCompleted"];

    public IReadOnlyList<string> Produces => [];

    // Доля траекторий (по порядку первого события) для обучения гейт-моделей.
    private const double GateTrainFraction = 0.7;
    // Минимум эталонных кейсов на отложенном сплите гейта — иначе сплит неинформативен,
    // гейт не включается (MAE на нескольких кейсах — шум, не сигнал качества).
    private const int MinGateValidationCases = 10;

    // Идентификаторы активных моделей для отчёта о качестве (человекочитаемые, на русском).
    private const string MlRemainingModelName = "ML (градиентный бустинг)";
    /// <summary>
    /// ActiveModel strings are compared against these constants to tell which model won, so
    /// renaming one changes how BuildQuality and ResolveBreachAuc pick their metrics.
    /// </summary>
    private const string MlBreachModelName = "ML (классификатор)";
    /// <summary>
    /// Both gates report this name whenever ML is rejected or cannot be trained.
    /// </summary>
    private const string EmpiricalModelName = "эмпирика";

    public async Task<IReadOnlyList<Signal>> ProcessAsync(Signal signal, DiscoveryContext context, CancellationToken cancellationToken)
    {
        // If any input is missing, the method returns before setting "risk.cases", so downstream
        // readers of that key find nothing rather than an empty result.
        IReadOnlyList<EventTrace>? traces = context.Get<IReadOnlyList<EventTrace>>("mining.traces");
        CompletenessReport? completeness = context.Get<CompletenessReport>("completeness.report");
        if (traces is null || traces.Count == 0 || completeness is null)
            return [];

        // Elapsed time for running cases is measured to the end of the observed data, not to the
        // current clock, so re-running on the same log gives the same as-of point.
        DateTime? asOfNullable = completeness.DataSpanEnd;
        if (asOfNullable is not { } asOf)
            return [];

        // ToDictionary throws if the completeness report lists the same CaseId twice.
        Dictionary<string, TraceCompletenessKind> completenessByCase =
            completeness.Cases.ToDictionary(item => item.CaseId, item => item.Kind);

        List<EventTrace> reference = [];
        List<EventTrace> running = [];
        foreach (EventTrace trace in traces)
        {
            // A trace missing from the report gets the enum's zero value. Kinds other than the
            // three checked below put the trace in neither list, so it is neither learned from nor
            // scored.
            TraceCompletenessKind kind = completenessByCase.GetValueOrDefault(trace.CaseId);
            if (kind is TraceCompletenessKind.Complete)
                reference.Add(trace);
            else if (kind is TraceCompletenessKind.RightCensored or TraceCompletenessKind.BothEnds)
                running.Add(trace);
        }

        // With nothing running there is nothing to score, and no gate is trained.
        if (running.Count == 0)
            return [];

        // Sorting ascending and taking the first picks the smallest, strictest duration target
        // when several exist. The cast to double? makes "no target" come back as null instead of
        // 0, and a null switches the breach gate off.
        double? slaHours = await dbContext.BusinessProcessKpiTargets
            .Where(target => target.BusinessProcessId == context.BusinessProcessId
                          && target.Kind == "case-duration")
            .Select(target => (double?)target.TargetValue)
            .OrderBy(value => value)
            .FirstOrDefaultAsync(cancellationToken);

        // Гейт качества: ML прогноз остатка принимается, только если на отложенном сплите
        // эталонной выборки его MAE ≤ эмпирического baseline; иначе — эмпирика.
        RemainingGate remaining = SelectRemaining(reference, running, asOf, slaHours);
        // Each gate calls TemporalSplit itself, so the two gates can disagree: one can validate
        // while the other does not.
        BreachGate breach = SelectBreach(reference, running, asOf, slaHours);

        // An empty override collection is turned into null, so "no ML output" always reaches Score
        // in the same form.
        CaseRiskResult result = caseRiskService.Score(
            reference, running, asOf, slaHours,
            remaining.Overrides.Count > 0 ? remaining.Overrides : null,
            breach.Overrides.Count > 0 ? breach.Overrides : null,
            remaining.Factors.Count > 0 ? remaining.Factors : null);

        // Drivers are non-empty only when the remaining-time gate chose ML.
        if (remaining.Drivers.Count > 0)
            result = result with { ModelDrivers = remaining.Drivers };

        // Отчёт о качестве активных моделей — добавляется только когда гейт прогноза
        // остатка провалидирован на отложенном сплите.
        ModelQuality? quality = BuildQuality(remaining, breach);
        if (quality is not null)
            result = result with { Quality = quality };

        // The risk result is stored even when the backtest below yields no report.
        context.Set("risk.cases", result);

        // Диагностика для EstimationModule: MAE эмпирики и ML-модели, чтобы аналитик
        // видел, лучше ли ML эмпирического baseline.
        BacktestReport? backtestReport = BuildBacktestReport(remaining, breach, slaHours);
        // A report exists only when the remaining-time gate actually backtested both candidates.
        if (backtestReport is not null)
            context.Set("predictive.backtest", backtestReport);
        return [];
    }

    /// Собирает честную диагностику — MAE обоих кандидатов (всегда обе модели),
    /// AUC ML классификатора нарушения (когда он обучится). Эта точка входа между
    /// гейтами качества и narrative — здесь НЕ выбирается победитель, чтобы не менять
    /// поведение гейтов; только репортируется.
    private static BacktestReport? BuildBacktestReport(RemainingGate remaining, BreachGate breach, double? slaHours)
    {
        // Breach backtests are reported only alongside the remaining-time ones, never on their
        // own.
        if (remaining.BacktestModels is null || remaining.BacktestModels.Count == 0)
            return null;

        var models = new List<ModelBacktest>(remaining.BacktestModels);
        if (breach.BacktestModels is { Count: > 0 })
            models.AddRange(breach.BacktestModels);

        // The case count is the largest Remaining.Count among all entries, including the breach
        // entries built with RegressionMetrics.Empty.
        int testCases = models.Max(model => model.Remaining.Count);
        return new BacktestReport(
            remaining.TrainCases,
            remaining.TestCases,
            testCases,
            slaHours,
            models);
    }

    /// Собирает отчёт о качестве активных моделей; null, когда прогноз остатка не прошёл
    /// гейт и баннер качества в нарративе скрывается.
    private static ModelQuality? BuildQuality(RemainingGate remaining, BreachGate breach)
    {
        // Not validated means the split was too small or ML failed to train, so no quality figures
        // exist.
        if (!remaining.Validated)
            return null;

        // Активная модель прогноза остатка — та, что реально вошла в CaseRiskResult
        // (гейт выбирает ML только когда его собственный сплит-MAE не хуже baseline'а).
        double remainingMae = remaining.ActiveModel == MlRemainingModelName
            ? remaining.MlMae : remaining.BaselineMae;

        // AUC классификатора нарушения SLA показываем, только когда гейт классификатора
        // провалидирован на отложенном сплите.
        return new ModelQuality(
            RemainingModel: remaining.ActiveModel,
            RemainingMaeHours: remainingMae,
            RemainingBaselineMaeHours: remaining.BaselineMae,
            BreachModel: breach.Validated ? breach.ActiveModel : null!,
            BreachAuc: breach.Validated ? ResolveBreachAuc(breach) : null,
            BreachBaselineAuc: breach.Validated ? breach.BaselineAuc : null,
            ValidationCases: remaining.ValidationCases);
    }

    /// <summary>
    /// ML's AUC is used only when ML is the active breach model and actually has an AUC; otherwise
    /// the baseline's AUC is reported, including when ML won the split but failed to retrain.
    /// </summary>
    private static double? ResolveBreachAuc(BreachGate breach)
        => breach.ActiveModel == MlBreachModelName && breach.MlAuc is { } ml
            ? ml
            : breach.BaselineAuc;

    /// Итог гейта прогноза остатка: выбранная модель (ML или эмпирика) и её переопределения.
    /// <paramref name="BacktestModels"/> — полный бэктест обоих кандидатов до выбора победителя,
    /// чтобы EstimationModule мог показать аналитику честный сравнительный блок.
    private sealed record RemainingGate(
        IReadOnlyDictionary<string, double> Overrides,
        IReadOnlyList<string> Drivers,
        IReadOnlyDictionary<string, IReadOnlyList<string>> Factors,
        bool Validated,
        string ActiveModel,
        double MlMae,
        double BaselineMae,
        int ValidationCases,
        IReadOnlyList<ModelBacktest>? BacktestModels = null,
        int TrainCases = 0,
        int TestCases = 0)
    {
        /// <summary>
        /// Empty overrides and zero MAEs; only the validation count carries information.
        /// </summary>
        public static RemainingGate NotValidated(int validationCases)
            => new(
                new Dictionary<string, double>(),
                Array.Empty<string>(),
                new Dictionary<string, IReadOnlyList<string>>(),
                Validated: false,
                ActiveModel: EmpiricalModelName,
                MlMae: 0d,
                BaselineMae: 0d,
                ValidationCases: validationCases);
    }

    /// Итог гейта классификатора нарушения SLA — переопределения ML для живых кейсов.
    private sealed record BreachGate(
        IReadOnlyDictionary<string, double> Overrides,
        bool Validated,
        string? ActiveModel,
        double? MlAuc,
        double? BaselineAuc,
        IReadOnlyList<ModelBacktest>? BacktestModels = null)
    {
        /// <summary>
        /// A single shared instance is returned for every case in which the breach gate does not
        /// run; its Validated is false, so BuildQuality leaves all breach fields null.
        /// </summary>
        public static BreachGate None { get; } = new(
            new Dictionary<string, double>(),
            Validated: false,
            ActiveModel: null,
            MlAuc: null,
            BaselineAuc: null);
    }

    /// <summary>
    /// Trains on the fit part, compares mean absolute error on the held-out part, and only if ML is
    /// not worse produces ML predictions for the running cases.
    /// </summary>
    private RemainingGate SelectRemaining(
        IReadOnlyList<EventTrace> reference, IReadOnlyList<EventTrace> running, DateTime asOf, double? slaHours)
    {
        (IReadOnlyList<EventTrace> fitTraces, IReadOnlyList<EventTrace> validationTraces) =
            RemainingTimeBacktester.TemporalSplit(reference, GateTrainFraction);

        // Built up front so every early exit returns the same unvalidated gate carrying the
        // held-out count.
        var notValidated = RemainingGate.NotValidated(validationTraces.Count);

        // With fewer than 10 held-out traces the comparison is treated as noise, and the empirical
        // model stays in use without a quality report.
        if (validationTraces.Count < MinGateValidationCases)
            return notValidated;

        // A null result means the predictor declined to train on this data; the empirical model is
        // kept.
        MlRemainingModel? gateModel = mlRiskPredictor.TryTrain(fitTraces);
        if (gateModel is null)
            return notValidated;

        var baselineModel = new EmpiricalRemainingModel(fitTraces);
        // Each prefix is predicted as of its own last event, which mimics a case observed only up
        // to that point. The baseline is built from the same fit traces, so both are judged on
        // equal terms.
        ModelBacktest mlBacktest = RemainingTimeBacktester.Evaluate(
            validationTraces, "ML (FastTree)",
            prefix => gateModel.Predict(prefix, prefix[^1].Timestamp),
            slaHours);
        ModelBacktest baselineBacktest = RemainingTimeBacktester.Evaluate(
            validationTraces, "Эмпирика (baseline)",
            baselineModel.Predict, slaHours);

        double mlMae = mlBacktest.Remaining.Mae;
        double baselineMae = baselineBacktest.Remaining.Mae;
        IReadOnlyList<ModelBacktest> backtestModels = [mlBacktest, baselineBacktest];

        // The strict comparison sends ties to ML: with 5.0 against 5.0, ML is chosen.
        if (mlMae > baselineMae)
        {
            logger.LogInformation(
                "CaseRisk: гейт отклонил ML (MAE {MlMae} ч > эмпирика {EmpiricalMae} ч) — используем эмпирику",
                mlMae, baselineMae);
            // Validated is true even though ML lost, so a quality report is still produced, naming
            // the empirical model.
            return new RemainingGate(
                new Dictionary<string, double>(),
                Array.Empty<string>(),
                new Dictionary<string, IReadOnlyList<string>>(),
                Validated: true,
                ActiveModel: EmpiricalModelName,
                MlMae: mlMae,
                BaselineMae: baselineMae,
                ValidationCases: validationTraces.Count,
                BacktestModels: backtestModels,
                TrainCases: fitTraces.Count,
                TestCases: validationTraces.Count);
        }

        logger.LogInformation(
            "CaseRisk: гейт выбрал ML (MAE {MlMae} ч ≤ эмпирика {EmpiricalMae} ч)",
            mlMae, baselineMae);

        // Live predictions come from PredictRemaining over the full reference set, not from
        // gateModel; the reported MAE therefore describes the model trained on the split only.
        MlRiskOutput output = mlRiskPredictor.PredictRemaining(reference, running, asOf);
        return new RemainingGate(
            output.RemainingByCaseId, output.ModelDrivers, output.FactorsByCaseId,
            Validated: true, ActiveModel: MlRemainingModelName,
            MlMae: mlMae, BaselineMae: baselineMae, ValidationCases: validationTraces.Count,
            BacktestModels: backtestModels,
            TrainCases: fitTraces.Count,
            TestCases: validationTraces.Count);
    }

    /// Аналог `SelectRemaining` для строгой классификации «нарушен/не нарушен SLA».
    /// Сравнивает ROC-AUC ML классификатора с эмпирическим baseline на отложенном
    /// сплите; ML побеждает, если его AUC не хуже baseline, иначе сохраняется эмпирика.
    private BreachGate SelectBreach(
        IReadOnlyList<EventTrace> reference, IReadOnlyList<EventTrace> running, DateTime asOf, double? slaHours)
    {
        // Without an SLA there is no breach label, so the gate returns None.
        if (slaHours is not { } sla)
            return BreachGate.None;

        (IReadOnlyList<EventTrace> fitTraces, IReadOnlyList<EventTrace> validationTraces) =
            RemainingTimeBacktester.TemporalSplit(reference, GateTrainFraction);

        if (validationTraces.Count < MinGateValidationCases)
            return BreachGate.None;

        // A null result means the classifier could not be trained on the fit traces, for example
        // when they do not contain both outcomes.
        MlBreachModel? gateModel = mlBreachClassifier.TryTrain(fitTraces, sla);
        if (gateModel is null)
            return BreachGate.None;

        var baselineModel = new EmpiricalBreachModel(fitTraces, sla);

        // As in the remaining-time gate, each validation prefix is scored as of its last event
        // timestamp.
        ClassificationMetrics mlMetrics = RemainingTimeBacktester.EvaluateBreachClassifier(
            validationTraces,
            prefix => gateModel.Predict(prefix, prefix[^1].Timestamp),
            sla);
        ClassificationMetrics baselineMetrics = RemainingTimeBacktester.EvaluateBreachClassifier(
            validationTraces,
            baselineModel.PredictBreachProbability,
            sla);

        double mlAuc = mlMetrics.Auc;
        double baselineAuc = baselineMetrics.Auc;
        IReadOnlyList<ModelBacktest> backtestModels =
        [
            // Классификатор не имеет регрессионных метрик — передаём пустые RegressionMetrics,
            // чтобы отчёт всё же содержал AUC классификации.
            new ModelBacktest("Нарушение SLA — ML классификатор", RegressionMetrics.Empty, mlMetrics),
            new ModelBacktest("Нарушение SLA — эмпирика", RegressionMetrics.Empty, baselineMetrics)
        ];

        // Ties again go to ML: equal AUCs keep the classifier.
        if (mlAuc < baselineAuc)
        {
            logger.LogInformation(
                "CaseRisk: гейт отклонил ML-классификатор нарушения (AUC {MlAuc} < эмпирика {EmpiricalAuc})",
                mlAuc, baselineAuc);
            return new BreachGate(new Dictionary<string, double>(), Validated: true,
                ActiveModel: EmpiricalModelName, MlAuc: mlAuc, BaselineAuc: baselineAuc,
                BacktestModels: backtestModels);
        }

        logger.LogInformation(
            "CaseRisk: гейт выбрал ML-классификатор нарушения (AUC {MlAuc} ≥ эмпирика {EmpiricalAuc})",
            mlAuc, baselineAuc);

        // The classifier is retrained on all reference traces for live scoring. If that fails, the
        // gate stays validated but falls back to empirical, and ML's split AUC is kept only in
        // MlAuc.
        MlBreachModel? scoreModel = mlBreachClassifier.TryTrain(reference, sla);
        if (scoreModel is null)
            return new BreachGate(new Dictionary<string, double>(), Validated: true,
                ActiveModel: EmpiricalModelName, MlAuc: mlAuc, BaselineAuc: baselineAuc,
                BacktestModels: backtestModels);

        var overrides = new Dictionary<string, double>();
        foreach (EventTrace trace in running)
        {
            // A running trace with no events gets no override and is left to the empirical
            // estimate.
            if (trace.Events.Count == 0)
                continue;
            // Live cases are scored as of asOf rather than their last event, so time elapsed since
            // that event counts toward the breach probability.
            overrides[trace.CaseId] = scoreModel.Predict(trace.Events, asOf);
        }

        return new BreachGate(overrides, Validated: true,
            ActiveModel: MlBreachModelName, MlAuc: mlAuc, BaselineAuc: baselineAuc,
            BacktestModels: backtestModels);
    }
}

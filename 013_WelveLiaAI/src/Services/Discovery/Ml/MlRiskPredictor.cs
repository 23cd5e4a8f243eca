/*
 * Predicts each running case's remaining hours with a FastTree regressor trained on every
 * PredictRemaining call from the reference traces; the fields cache no model. TryTrain builds
 * training rows, fits a one-hot plus concatenate pipeline, trains the regressor and wraps it in an
 * MlRemainingModel. That model also holds global drivers from permutation feature importance and
 * an optional engine that explains one case at a time. Training failure or too little data gives
 * null and therefore an empty output. The driver and explanation steps each catch their own errors
 * and give empty results, so training still succeeds.
 */
using Microsoft.Extensions.Logging;
using Microsoft.ML;
using Microsoft.ML.Data;
using Microsoft.ML.Trainers;
using Microsoft.ML.Trainers.FastTree;
using WelveLia.Mining.Models;

namespace WelveLia.AI.Services.Discovery.Ml;

/// <summary>
/// ML.NET-регрессия остатка: обучает `FastTree`-регрессор на
/// лог-времени остатка префикса и возвращает per-case прогноз остатка в часах
/// вместе с глобальными (PFI) и per-case (FCC) драйверами.
/// </summary>
/// <remarks>
/// Каждый публичный метод никогда не кидает наружу: при ошибке — fallback
/// (пустой результат или `null`).
/// </remarks>
public sealed class MlRiskPredictor : IMlRiskPredictor
{
    /// <summary>
    /// With fewer than 200 sampled prefixes no model is built; 150 rows give null, and
    /// PredictRemaining then returns MlRiskOutput.Empty.
    /// </summary>
    private const int MinTrainingExamples = 200;

    private readonly ILogger<MlRiskPredictor> _logger;

    public MlRiskPredictor(ILogger<MlRiskPredictor> logger)
    {
        _logger = logger;
    }

    public MlRiskOutput PredictRemaining(
        IReadOnlyList<EventTrace> referenceTraces,
        IReadOnlyList<EventTrace> runningCases,
        DateTime asOfUtc)
    {
        // Checked before training, so no model is fitted when there is nothing to predict.
        if (runningCases == null || runningCases.Count == 0)
        {
            return MlRiskOutput.Empty;
        }

        var model = TryTrain(referenceTraces);
        if (model == null)
        {
            return MlRiskOutput.Empty;
        }

        var remaining = new Dictionary<string, double>();
        var factorsByCaseId = new Dictionary<string, IReadOnlyList<string>>();
        foreach (var trace in runningCases)
        {
            // Cases with no events are skipped and appear in neither dictionary.
            if (trace.Events.Count == 0)
            {
                continue;
            }

            // The indexer overwrites, so when a CaseId repeats, the last trace's prediction wins;
            // the same holds for factors.
            remaining[trace.CaseId] = model.Predict(trace.Events, asOfUtc);

            // Per-case драйверы этого кейса. Пустой список не пишется.
            var factors = model.TopFactors(trace.Events, asOfUtc);
            if (factors.Count > 0)
            {
                factorsByCaseId[trace.CaseId] = factors;
            }
        }

        _logger.LogInformation(
            "MlRiskPredictor: предсказано {Predicted} живых кейсов; драйверы: {Drivers}",
            remaining.Count,
            string.Join(", ", model.Drivers));

        return new MlRiskOutput(remaining, model.Drivers)
        {
            FactorsByCaseId = factorsByCaseId,
        };
    }

    public MlRemainingModel? TryTrain(IReadOnlyList<EventTrace> referenceTraces)
    {
        if (referenceTraces == null || referenceTraces.Count == 0)
        {
            return null;
        }

        try
        {
            var rows = MlRiskFeatures.BuildTrainingRows(referenceTraces);
            if (rows.Count < MinTrainingExamples)
            {
                return null;
            }

            // Fixes the context's random seed so that repeated training on the same rows starts
            // from the same randomness.
            var mlContext = new MLContext(seed: 1);
            var loaded = mlContext.Data.LoadFromEnumerable(rows);

            // One-hot encodes the current activity, then joins the seven numeric features and the
            // encoded vector into "Features". Label and Breach stay out of the features, and the
            // activity vocabulary is learned from the training rows at Fit.
            var pipeline = mlContext.Transforms.Categorical
                .OneHotEncoding("CurrentActivityEncoded", nameof(RiskFeatureRow.CurrentActivity))
                .Append(mlContext.Transforms.Concatenate(
                    "Features",
                    nameof(RiskFeatureRow.ElapsedHours),
                    nameof(RiskFeatureRow.PrefixLength),
                    nameof(RiskFeatureRow.DistinctActivities),
                    nameof(RiskFeatureRow.ReworkCount),
                    nameof(RiskFeatureRow.HourOfDay),
                    nameof(RiskFeatureRow.DayOfWeek),
                    nameof(RiskFeatureRow.TimeSinceLastEventHours),
                    "CurrentActivityEncoded"))
                .Fit(loaded);

            // This one transformed view feeds the trainer, PFI, the fitting of the explanation
            // step and the slot names, so every slot index lines up across them.
            var preprocessed = pipeline.Transform(loaded);

            var trainer = mlContext.Regression.Trainers.FastTree(
                labelColumnName: nameof(RiskFeatureRow.Label),
                featureColumnName: "Features",
                numberOfLeaves: 20,
                numberOfTrees: 100,
                minimumExampleCountPerLeaf: 10,
                learningRate: 0.2);
            // The regressor is fitted on the preprocessed data, because it needs the "Features"
            // column that only the pipeline produces.
            var regressionModel = trainer.Fit(preprocessed);

            // Appending the regressor to the fitted pipeline gives one transformer from a raw
            // RiskFeatureRow to Score.
            var trainedTransformer = pipeline.Append(regressionModel);

            // PredictionEngine не потокобезопасен — прогноз идёт в один поток.
            var engine = mlContext.Model.CreatePredictionEngine<RiskFeatureRow, RiskPrediction>(trainedTransformer);

            // Importance is measured on the training data itself, not on a held-out set.
            var drivers = ComputeModelDrivers(mlContext, regressionModel, preprocessed);

            // Per-case объяснимость (FCC) — ошибка её построения не
            // ломает обучение.
            var (factorEngine, slotNames) = TryBuildFactorEngine(
                mlContext, pipeline, regressionModel, preprocessed);

            _logger.LogInformation(
                "MlRiskPredictor: обучено на {Examples} префиксах",
                rows.Count);
            return new MlRemainingModel(engine, drivers, factorEngine, slotNames, _logger);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(
                ex, "MlRiskPredictor: обучение не удалось — fallback на эмпирику");
            return null;
        }
    }

    private IReadOnlyList<string> ComputeModelDrivers(
        MLContext mlContext,
        ITransformer trainedModel,
        IDataView preprocessed)
    {
        try
        {
            // Each slot is shuffled once (permutationCount 1) over all examples, and the change in
            // regression metrics is recorded per slot name.
            var pfi = mlContext.Regression.PermutationFeatureImportance(
                trainedModel,
                preprocessed,
                labelColumnName: nameof(RiskFeatureRow.Label),
                useFeatureWeightFilter: false,
                numberOfExamplesToUse: null,
                permutationCount: 1);

            // PFI считается по слотам вектора `"Features"`: OHE-слоты текущего
            // шага схлопываются в одно читаемое имя сложением важностей.
            var byColumn = new Dictionary<string, double>();
            // Each slot's importance is the absolute mean RMSE change. Two activity slots with
            // changes 0.3 and −0.1 add 0.4 to the current-step name.
            foreach (var (slotName, metric) in pfi)
            {
                var column = MlRiskFeatures.ReadableDriver(slotName);
                // PFI = ухудшение модели: берём модуль среднего RMSE.
                byColumn[column] = byColumn.GetValueOrDefault(column)
                    + Math.Abs(metric.RootMeanSquaredError.Mean);
            }

            // Top three columns by summed importance; fewer come back when fewer distinct columns
            // exist.
            return byColumn
                .OrderByDescending(pair => pair.Value)
                .Take(3)
                .Select(pair => pair.Key)
                .ToList();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "MlRiskPredictor: расчёт глобальной важности признаков (PFI) недоступен — без драйверов");
            return [];
        }
    }

    // Per-case объяснимость через FeatureContributionCalculatingTransformer
    // (FCC) — вклады в скор на каждый слот вектора `"Features"`. Имена слотов
    // берутся из того же preprocessed IDataView, на котором обучалась модель.
    private (PredictionEngine<RiskFeatureRow, RiskContribPrediction>? FactorEngine, IReadOnlyList<string> SlotNames)
        TryBuildFactorEngine(
            MLContext mlContext,
            ITransformer preprocessor,
            ISingleFeaturePredictionTransformer<FastTreeRegressionModelParameters> trainedModel,
            IDataView preprocessed)
    {
        try
        {
            // Per row, the calculator keeps at most 4 positive and 10 negative slot contributions,
            // normalized; TopFactors therefore sees at most 4 positive slots.
            var fccEstimator = mlContext.Transforms
                .CalculateFeatureContribution(
                    trainedModel,
                    numberOfPositiveContributions: 4,
                    numberOfNegativeContributions: 10,
                    normalize: true);

            var fccTransformer = fccEstimator.Fit(preprocessed);
            // Chaining preprocessor, regressor and contribution step lets the engine take raw
            // RiskFeatureRow input, like the score engine.
            var chain = new TransformerChain<ITransformer>(
                preprocessor, trainedModel, fccTransformer);
            var engine = mlContext.Model.CreatePredictionEngine<RiskFeatureRow, RiskContribPrediction>(chain);

            var slotNamesBuffer = new VBuffer<ReadOnlyMemory<char>>();
            // Slot names are read from the same "Features" column whose order the contribution
            // vector follows; TopFactors indexes both by the same position.
            preprocessed.Schema["Features"].GetSlotNames(ref slotNamesBuffer);

            var slotNames = slotNamesBuffer.DenseValues()
                .Select(value => value.ToString())
                .ToArray();

            return (engine, slotNames);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "MlRiskPredictor: per-case объяснимость (FCC) недоступна — без факторов");
            // A null engine with empty names makes TopFactors return an empty list, so the case
            // gets no factors.
            return (null, []);
        }
    }
}

/*
 * Trains a FastTree binary classifier that estimates whether a case will run past its SLA, using
 * time-ordered prefixes of reference traces. TryTrain checks its inputs, builds labelled feature
 * rows through BuildBreachRows, and trains only when there are at least 200 rows containing both
 * labels. Otherwise, or on any exception, it returns null. A successful fit is wrapped in an
 * MlBreachModel around a prediction engine.
 */
using Microsoft.Extensions.Logging;
using Microsoft.ML;
using Microsoft.ML.Data;
using WelveLia.Mining.Models;

namespace WelveLia.AI.Services.Discovery.Ml;

/// <summary>
/// ML.NET FastTree: вероятность того, что дело закончится после SLA, если встало на префиксе сейчас;
/// данные — префиксы эталонных трасс с бинарной меткой <c>duration &gt; SLA</c>.
/// </summary>
public sealed class MlBreachClassifier : IMlBreachClassifier
{
    private readonly ILogger<MlBreachClassifier> _logger;
    /// <summary>
    /// With fewer rows than this, TryTrain returns null instead of training.
    /// </summary>
    private const int MinTrainingExamples = 200;

    public MlBreachClassifier(ILogger<MlBreachClassifier> logger) => _logger = logger;

    public MlBreachModel? TryTrain(IReadOnlyList<EventTrace> referenceTraces, double slaHours)
    {
        if (referenceTraces is null || referenceTraces.Count == 0 || slaHours <= 0)
        {
            return null;
        }

        try
        {
            List<RiskFeatureRow> rows = BuildBreachRows(referenceTraces, slaHours);

            // Без двух классов бинарный классификатор бессмыслен — эмпирика даст корректный 0/1.
            if (rows.Count < MinTrainingExamples || rows.All(row => row.Breach) || rows.All(row => !row.Breach))
            {
                return null;
            }

            // A fixed seed makes training repeatable for the same rows.
            MLContext mlContext = new(seed: 1);
            IDataView data = mlContext.Data.LoadFromEnumerable(rows);

            // The current activity name is one-hot encoded and joined with the seven numeric
            // features into one Features vector for FastTree.
            IEstimator<ITransformer> pipeline = mlContext.Transforms.Categorical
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
                .Append(mlContext.BinaryClassification.Trainers.FastTree(
                    labelColumnName: nameof(RiskFeatureRow.Breach),
                    featureColumnName: "Features",
                    numberOfLeaves: 20,
                    numberOfTrees: 100,
                    minimumExampleCountPerLeaf: 10,
                    learningRate: 0.2));

            ITransformer model =pipeline.Fit(data);
            PredictionEngine < RiskFeatureRow, BreachPrediction > engine =
                mlContext.Model.CreatePredictionEngine < RiskFeatureRow, BreachPrediction>(model);

            _logger.LogInformation(
                "MlBreachClassifier: обучено на {Examples} префиксах", rows.Count);

            return new MlBreachModel(engine);
        }
        catch (Exception ex)
        {
            // Any failure in sampling, featurising or fitting ends the same way as insufficient
            // data: a warning and a null result.
            _logger.LogWarning(ex, "MlBreachClassifier: обучение не удалось — fallback на эмпирику");

            return null;
        }
    }

    private static List<RiskFeatureRow> BuildBreachRows(IReadOnlyList<EventTrace> referenceTraces, double slaHours)
    {
        List<RiskFeatureRow> rows = [];

        // The sampler caps output at 40000 prefixes, thinning evenly across the whole corpus.
        foreach (PrefixSample sample in MlPrefixSampler.Sample(referenceTraces, maxExamples: 40000))
        {
            IReadOnlyList<ActivityEvent> prefix = sample.Prefix;
            // Features are computed as of the prefix's last event, so elapsed-time features
            // describe the moment that prefix ended.
            RiskFeatureRow row = MlRiskFeatures.BuildFeatureRow(prefix, prefix[^1].Timestamp);

            // The label depends on the whole case span, not the prefix. For example, a case
            // running from 08:00 to 10:00 the next day lasts 26 hours, so with a 24-hour SLA every
            // one of its prefixes is labelled true.
            row.Breach = (sample.CaseEnd - sample.CaseStart).TotalHours > slaHours;

            rows.Add(row);
        }

        return rows;
    }
}

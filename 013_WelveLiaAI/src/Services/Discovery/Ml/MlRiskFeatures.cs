/*
 * Builds the feature rows the ML.NET risk model uses, for training and for prediction, through the
 * one method BuildFeatureRow. Training rows come from prefixes chosen by MlPrefixSampler, capped
 * at MaxTrainingExamples; each is scored as of its last event and labelled with log(1 + remaining
 * hours). ReadableDriver maps "Features" slot names to the short names shown in the UI.
 */
using WelveLia.Mining.Models;

namespace WelveLia.AI.Services.Discovery.Ml;

/// <summary>
/// Feature-конвенция: обучение и прогноз строятся из одной точки
/// входа, расхождение признаков обучения и прогноза невозможно по
/// конструкции. Имена — `nameof`, без строковых литералов полей.
/// </summary>
internal static class MlRiskFeatures
{
    // Предел числа сэмплированных префиксов обучения (`MlPrefixSampler`).
    public const int MaxTrainingExamples = 40000;

    public static List<RiskFeatureRow> BuildTrainingRows(IReadOnlyList<EventTrace> referenceTraces)
    {
        var result = new List<RiskFeatureRow>();

        foreach (var sample in MlPrefixSampler.Sample(referenceTraces, MaxTrainingExamples))
        {
            var prefix = sample.Prefix;
            // A training prefix is scored as of its last listed event's time, the point a running
            // case is at when its latest event arrives.
            var asOfUtc = prefix[^1].Timestamp;

            var row = BuildFeatureRow(prefix, asOfUtc);
            // A case that ends 3 hours after asOf gets the label ln(4) ≈ 1.386. A negative
            // remaining time is clamped to 0, which gives label 0; MlRemainingModel.Predict
            // inverts this with exp(score) − 1.
            row.Label = (float)Math.Log(1 + Math.Max(0, (sample.CaseEnd - asOfUtc).TotalHours));
            result.Add(row);
        }

        return result;
    }

    public static string ReadableDriver(string slotName)
    {
        // `StartsWith` покрывает и сырое, и `Encoded`-имя OHE-слотов текущего
        // шага — все они схлопываются к одному UI-имени.
        if (slotName.StartsWith(nameof(RiskFeatureRow.CurrentActivity), StringComparison.Ordinal))
        {
            // Any slot whose name starts with "CurrentActivity" lands here, including the
            // "CurrentActivityEncoded" slots, so all one-hot slots sum under one name.
            return "текущий шаг";
        }

        // Any slot name not listed is returned unchanged.
        return slotName switch
        {
            nameof(RiskFeatureRow.ElapsedHours) => "сколько уже идёт",
            nameof(RiskFeatureRow.PrefixLength) => "число пройденных шагов",
            nameof(RiskFeatureRow.DistinctActivities) => "разнообразие шагов",
            nameof(RiskFeatureRow.ReworkCount) => "повторы (доработки)",
            nameof(RiskFeatureRow.HourOfDay) => "час суток",
            nameof(RiskFeatureRow.DayOfWeek) => "день недели",
            nameof(RiskFeatureRow.TimeSinceLastEventHours) => "простой с последнего шага",
            _ => slotName,
        };
    }

    public static RiskFeatureRow BuildFeatureRow(
        IReadOnlyList<ActivityEvent> prefixEvents,
        DateTime asOfUtc)
    {
        // Sorting makes first and last the earliest and latest events whatever the input order; at
        // least one event is required, because ordered[0] throws on an empty list.
        var ordered = prefixEvents.OrderBy(activityEvent => activityEvent.Timestamp).ToList();
        var first = ordered[0].Timestamp;
        var last = ordered[^1].Timestamp;

        // For A, B, A, A the counts are A=3 and B=1, which gives DistinctActivities 2 and
        // ReworkCount (3−1) = 2.
        var activityCounts = new Dictionary<string, int>();
        foreach (var activityEvent in ordered)
        {
            activityCounts[activityEvent.ActivityName] =
                activityCounts.GetValueOrDefault(activityEvent.ActivityName) + 1;
        }

        var row = new RiskFeatureRow
        {
            ElapsedHours = (float)Math.Max(0, (asOfUtc - first).TotalHours),
            PrefixLength = ordered.Count,
            DistinctActivities = activityCounts.Count,
            ReworkCount = activityCounts.Values.Where(count => count > 1).Sum(count => count - 1),
            HourOfDay = last.Hour,
            DayOfWeek = (int)last.DayOfWeek,
            TimeSinceLastEventHours = (float)Math.Max(0, (asOfUtc - last).TotalHours),
            CurrentActivity = ordered[^1].ActivityName,
        };

        return row;
    }
}

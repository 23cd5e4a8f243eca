/*
 * Backtests remaining-time predictors and SLA breach classifiers against historical event traces.
 * TemporalSplit orders traces by their last event and cuts them into an earlier training part and
 * a later test part. Both evaluators sort each test trace by timestamp and cut it at a few prefix
 * lengths taken as fractions of its event count. They call the supplied prediction function on
 * each prefix and feed the collected pairs to BacktestMetrics.
 */
using WelveLia.Mining.Models;
using WelveLia.Mining.Models.Backtest;
using System;
using System.Collections.Generic;
using System.Linq;

namespace WelveLia.Mining.Algorithms
{
    /// <summary>
    /// Бэктест предсказывающих моделей во времени: по хронологии разбиения
    /// обучение на первой доле следов, оценка точек-префиксов тестовой части.
    /// </summary>
    public static class RemainingTimeBacktester
    {
        /// <summary>
        /// Хронологическое разбиение: следы упорядочиваются по времени
        /// границы (последнего события), модели не видят будущего.
        /// </summary>
        public static (IReadOnlyList<EventTrace> Train, IReadOnlyList<EventTrace> Test) TemporalSplit(
            IReadOnlyList<EventTrace> traces,
            double trainFraction)
        {
            // Empty traces are dropped before Max is taken, since Max over no events would throw;
            // each remaining trace is ranked by its latest timestamp, not by its start.
            var chronological = traces
                .Where(trace => trace.Events.Count > 0)
                .Select(trace => (Trace: trace, End: trace.Events.Max(activityEvent => activityEvent.Timestamp)))
                .OrderBy(item => item.End)
                .Select(item => item.Trace)
                .ToList();

            if (chronological.Count == 0)
                return ([], []);

            // A single trace cannot be split, so it all goes to training and the test part is
            // empty.
            if (chronological.Count == 1)
                return (chronological, []);

            // The clamp keeps at least one trace on each side: with 10 traces, a fraction of 0.8
            // gives 8 and 2, 1.0 gives 9 and 1, and 0 gives 1 and 9. Math.Round rounds halves to
            // even, so 5 traces at 0.5 put 2 in training.
            var trainCount = Math.Clamp((int)Math.Round(chronological.Count * trainFraction), 1, chronological.Count - 1);
            return (chronological.Take(trainCount).ToList(), chronological.Skip(trainCount).ToList());
        }

        /// <summary>
        /// Оценивает функцию предсказания остатка на точках-префиксах
        /// тестовых следов. Целевая переменная — фактический остаток
        /// времени от точки префикса; для бинарной метрики выводится
        /// случай срыва SLA (полное время следа от первого события превышает
        /// SLA) и балл модели, конвертированный в часы от первого события.
        /// </summary>
        public static ModelBacktest Evaluate(
            IReadOnlyList<EventTrace> testTraces,
            string modelName,
            Func<IReadOnlyList<ActivityEvent>, double> predictRemaining,
            double? slaHours,
            IReadOnlyList<double>? prefixFractions = null)
        {
            // A null or empty list falls back to 0.25, 0.5 and 0.75.
            var fractions = prefixFractions is { Count: > 0 } ? prefixFractions : DefaultPrefixFractions;

            var regressionPairs = new List<(double Predicted, double Actual)>();
            var classificationPairs = new List<(double Score, bool Actual)>();

            foreach (var trace in testTraces)
            {
                // Traces with fewer than two events are skipped; PrefixLengths clamps to
                // eventCount - 1, and Math.Clamp throws when that upper bound is below its lower
                // bound of 1.
                if (trace.Events.Count < 2)
                    continue;

                var events = trace.Events.OrderBy(activityEvent => activityEvent.Timestamp).ToList();
                var traceStart = events[0].Timestamp;
                var traceEnd = events[^1].Timestamp;
                var totalHours = (traceEnd - traceStart).TotalHours;
                // The breach label belongs to the whole trace and is the same for all its
                // prefixes; with no SLA it stays false and is never used.
                var breached = slaHours is { } sla && totalHours > sla;

                foreach (var prefixLength in PrefixLengths(events.Count, fractions))
                {
                    var prefix = events.Take(prefixLength).ToList();
                    var prefixEnd = prefix[^1].Timestamp;
                    var actualRemaining = (traceEnd - prefixEnd).TotalHours;
                    // Negative predictions are floored at zero, so no prediction counts as less
                    // than zero remaining hours.
                    var predictedRemaining = Math.Max(0d, predictRemaining(prefix));

                    regressionPairs.Add((predictedRemaining, actualRemaining));

                    if (slaHours is { })
                    {
                        // The score is the predicted total duration from the trace start: 3 hours
                        // elapsed plus 5 predicted gives 8. This score is later passed, with the
                        // SLA hours, to BacktestMetrics.Classification.
                        var elapsedHours = (prefixEnd - traceStart).TotalHours;
                        classificationPairs.Add((elapsedHours + predictedRemaining, breached));
                    }
                }
            }

            var regression = BacktestMetrics.Regression(regressionPairs);
            // Classification metrics stay null when no SLA is given or when no test trace had at
            // least two events.
            var classification = slaHours is { } slaValue && classificationPairs.Count > 0
                ? BacktestMetrics.Classification(classificationPairs, slaValue)
                : null;

            return new ModelBacktest(modelName, regression, classification);
        }

        /// <summary>
        /// Метрики бинарного классификатора срыва SLA: предсказанная
        /// вероятность, оцениваемая в точках-префиксах каждого тестового
        /// следа. Истина — фактическое время следа выше <paramref name="slaHours"/>.
        /// </summary>
        public static ClassificationMetrics EvaluateBreachClassifier(
            IReadOnlyList<EventTrace> testTraces,
            Func<IReadOnlyList<ActivityEvent>, double> predictBreachProbability,
            double slaHours,
            IReadOnlyList<double>? prefixFractions = null)
        {
            var fractions = prefixFractions is { Count: > 0 } ? prefixFractions : DefaultPrefixFractions;
            var classificationPairs = new List<(double Score, bool Actual)>();

            foreach (var trace in testTraces)
            {
                if (trace.Events.Count < 2)
                    continue;

                var events = trace.Events.OrderBy(activityEvent => activityEvent.Timestamp).ToList();
                // As in Evaluate, a trace counts as breached for every one of its prefixes when
                // its first-to-last span exceeds slaHours.
                var breached = (events[^1].Timestamp - events[0].Timestamp).TotalHours > slaHours;

                foreach (var prefixLength in PrefixLengths(events.Count, fractions))
                {
                    var prefix = events.Take(prefixLength).ToList();
                    // Outputs outside 0 to 1 are clamped before scoring, and the pairs are then
                    // scored with 0.5 passed as the threshold.
                    var probability = Math.Clamp(predictBreachProbability(prefix), 0d, 1d);
                    classificationPairs.Add((probability, breached));
                }
            }

            // Returns ClassificationMetrics.Empty without calling BacktestMetrics when no prefix
            // was produced.
            return classificationPairs.Count > 0
                ? BacktestMetrics.Classification(classificationPairs, 0.5)
                : ClassificationMetrics.Empty;
        }

        private static IEnumerable<int> PrefixLengths(int eventCount, IReadOnlyList<double> fractions)
        {
            // Prefix lengths stay between 1 and eventCount - 1, so at least one event always lies
            // after the prefix. With the defaults, 4 events give 1, 2, 3 and 5 events give 1, 2,
            // 4. With 2 events every fraction gives 1, and Distinct leaves a single prefix.
            return fractions
                .Select(fraction => Math.Clamp((int)Math.Round(fraction * eventCount), 1, eventCount - 1))
                .Distinct();
        }

        private static readonly double[] DefaultPrefixFractions = [0.25, 0.50, 0.75];
    }
}

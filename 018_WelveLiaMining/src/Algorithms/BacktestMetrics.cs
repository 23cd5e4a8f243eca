/*
 * Computes backtest metrics. For regression it gives mean absolute, root mean square and median
 * absolute error, rounded to one decimal. For classification it counts a confusion matrix against
 * a score threshold and computes a rank-based AUC, rounded to three decimals. Empty input returns
 * the Empty result of each type.
 */
using WelveLia.Mining.Models.Backtest;
namespace WelveLia.Mining.Algorithms;
public static class BacktestMetrics
{
    public static RegressionMetrics Regression(IReadOnlyList<(double Predicted, double Actual)> pairs)
    {
        if (pairs.Count == 0)
        {
            return RegressionMetrics.Empty;
        }

        var errors = pairs.Select(pair => Math.Abs(pair.Predicted - pair.Actual)).ToList();
        var mae = errors.Average();
        // For errors 1 and 3, MAE is 2 and RMSE is sqrt(5), which rounds to 2.2.
        var rmse = Math.Sqrt(pairs.Average(pair => Math.Pow(pair.Predicted - pair.Actual, 2)));
        var median = Median(errors);
        return new RegressionMetrics(Round(mae), Round(rmse), Round(median), pairs.Count);
    }

    public static ClassificationMetrics Classification(IReadOnlyList<(double Score, bool Actual)> pairs, double scoreThreshold)
    {
        if (pairs.Count == 0)
        {
            return ClassificationMetrics.Empty;
        }

        var positives = pairs.Count(pair => pair.Actual);
        var auc = AreaUnderRoc(pairs, positives);
        var truePositive = 0;
        var falsePositive = 0;
        var falseNegative = 0;
        var trueNegative = 0;
        foreach (var (score, actual) in pairs)
        {
            // The test is strictly greater than, so a score equal to the threshold counts as not
            // flagged.
            var flagged = score > scoreThreshold;
            if (flagged && actual)
            {
                truePositive++;
            }
            else if (flagged)
            {
                falsePositive++;
            }
            else if (actual)
            {
                falseNegative++;
            }
            else
            {
                trueNegative++;
            }
        }

        var accuracy = (double)(truePositive + trueNegative) / pairs.Count;
        // Precision, recall and F1 fall back to 0 when their denominators are zero.
        var precision = truePositive + falsePositive > 0 ? (double)truePositive / (truePositive + falsePositive) : 0d;
        var recall = truePositive + falseNegative > 0 ? (double)truePositive / (truePositive + falseNegative) : 0d;
        var f1 = precision + recall > 0 ? 2 * precision * recall / (precision + recall) : 0d;
        return new ClassificationMetrics(Round2(auc), Round2(accuracy), Round2(precision), Round2(recall), Round2(f1), pairs.Count, positives);
    }

    private static double AreaUnderRoc(IReadOnlyList<(double Score, bool Actual)> pairs, int positives)
    {
        var negatives = pairs.Count - positives;
        if (positives == 0 || negatives == 0)
        {
            // With only one class present, AUC is undefined, and the neutral value 0.5 is
            // returned.
            return 0.5d;
        }

        // AUC comes from the rank-sum statistic. Scores are ranked in ascending order, and each
        // run of tied scores gets its average 1-based rank.
        var ranked = pairs.Select((pair, index) => (pair.Score, pair.Actual, index)).OrderBy(item => item.Score).ToList();
        var ranks = new double[pairs.Count];
        var position = 0;
        while (position < ranked.Count)
        {
            var tieEnd = position;
            while (tieEnd + 1 < ranked.Count && ranked[tieEnd + 1].Score == ranked[position].Score)
            {
                tieEnd++;
            }

            // Tied items at sorted positions 1 and 2 both get rank (1+2)/2+1 = 2.5.
            var averageRank = (position + tieEnd) / 2d + 1d;
            for (var index = position; index <= tieEnd; index++)
            {
                ranks[index] = averageRank;
            }

            position = tieEnd + 1;
        }

        double rankSum = 0;
        for (var index = 0; index < ranked.Count; index++)
        {
            if (ranked[index].Actual)
            {
                rankSum += ranks[index];
            }
        }

        // This is the positives' rank sum minus its minimum, divided by positives times negatives.
        // For one negative scoring 0.2 and one positive scoring 0.9: (2 − 1) / 1 = 1.
        return (rankSum - positives * (positives + 1) / 2d) / ((double)positives * negatives);
    }

    private static double Median(IReadOnlyList<double> values)
    {
        if (values.Count == 0)
        {
            return 0d;
        }

        var ordered = values.OrderBy(value => value).ToList();
        var middle = ordered.Count / 2;
        // For an even count the two middle values are averaged: {1,2,3,4} gives 2.5.
        return ordered.Count % 2 == 1 ? ordered[middle] : (ordered[middle - 1] + ordered[middle]) / 2d;
    }

    private static double Round(double value) => Math.Round(value, 1);

    private static double Round2(double value) => Math.Round(value, 3);
}

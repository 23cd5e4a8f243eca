using WelveLia.Mining.Models;

namespace WelveLia.AI.Services.Discovery.Ml;

/// <summary>
/// Префикс дела вместе с временами начала и конца самого дела (для метки и времени остатка).
/// </summary>
internal readonly record struct PrefixSample(
    IReadOnlyList<ActivityEvent> Prefix,
    DateTime CaseStart,
    DateTime CaseEnd);

internal static class MlPrefixSampler
{
    /// <summary>
    /// Все префиксы 1..N-1 каждой трассы (события упорядочены по времени); при превышении бюджета
    /// <c>maxExamples</c> — детерминированное прореживание, равномерное по всему потоку префиксов
    /// корпуса (в порядке трасс), а не внутри отдельной трассы.
    /// </summary>
    public static IEnumerable<PrefixSample> Sample(
        IReadOnlyList<EventTrace> referenceTraces,
        int maxExamples)
    {
        // A first pass counts all prefixes so the sampling stride can be fixed before anything is
        // yielded.
        long totalPrefixes = 0;

        foreach (EventTrace trace in referenceTraces)
        {
            totalPrefixes += Math.Max(0, trace.Events.Count - 1);
        }

        if (totalPrefixes == 0)
        {
            yield break;
        }

        if (maxExamples <= 0)
        {
            yield break;
        }

        long sampledCount = 0;
        long globalIndex = 0;

        foreach (EventTrace trace in referenceTraces)
        {
            if (trace.Events.Count < 2)
            {
                continue;
            }

            // Sorting makes caseStart and caseEnd the earliest and latest timestamps.
            List<ActivityEvent> events = trace.Events.OrderBy(e => e.Timestamp).ToList();
            DateTime caseStart = events[0].Timestamp;
            DateTime caseEnd = events[^1].Timestamp;

            // The full trace is never emitted, so every sample is a case that is still open.
            for (int prefixLength = 1; prefixLength < events.Count; prefixLength++)
            {
                // This takes index k*total/max, rounded up, for k = 0, 1, 2, and so on, and yields
                // at most maxExamples. With total=100000 and max=40000 it takes indices 0, 3, 5, 8
                // and so on. If total ≤ max, every prefix is taken. long keeps the products from
                // overflowing.
                if (globalIndex * maxExamples >= sampledCount * totalPrefixes)
                {
                    sampledCount++;

                    yield return new PrefixSample(events.GetRange(0, prefixLength), caseStart, caseEnd);
                }

                globalIndex++;
            }
        }
    }
}

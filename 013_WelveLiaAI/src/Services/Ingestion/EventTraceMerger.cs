using WelveLia.Mining.Models;

namespace WelveLia.AI.Services.Ingestion;

/// <summary>
/// Результат сведения разобранных журналов воедино.
/// </summary>
/// <param name="Traces">Сведённые трассы, события внутри упорядочены по времени; порядок и состав
/// трасс детерминированы.</param>
/// <param name="Events">Число событий после сведения и отсечения.</param>
/// <param name="Truncated">Признак того, что трассы урезаны до бюджета.</param>
public sealed record MergedTraces(
    IReadOnlyList<EventTrace> Traces,
    long Events,
    bool Truncated);

/// <summary>
/// Чистое сведение трасс, разобранных из нескольких источников, воедино. Трассы с одинаковым делом
/// (регистр значим) склеиваются и идут в порядке первого появления, события внутри трассы
/// упорядочиваются по времени. Если событий больше бюджета, граница — N-е по возрастанию время
/// среди всех событий всех трасс: более поздние события отсекаются, а трассы без событий
/// отбрасываются.
/// </summary>
public static class EventTraceMerger
{
    public static MergedTraces Merge(
        IEnumerable<IReadOnlyList<EventTrace>> perSource,
        int maxEvents)
    {
        // Ordinal comparison means case IDs that differ only in letter case stay separate traces.
        var byCase = new Dictionary<string, List<ActivityEvent>>(StringComparer.Ordinal);
        var caseOrder = new List<string>();
        long eventCount = 0;

        foreach (var source in perSource)
        {
            foreach (var streamedTrace in source)
            {
                if (!byCase.TryGetValue(streamedTrace.CaseId, out var events))
                {
                    events = [];
                    byCase[streamedTrace.CaseId] = events;
                    // caseOrder fixes the output order to first appearance across sources, in the
                    // order they are enumerated. Dictionary order is not relied on.
                    caseOrder.Add(streamedTrace.CaseId);
                }
                events.AddRange(streamedTrace.Events);
                eventCount += streamedTrace.Events.Count;
            }
        }

        bool truncated = eventCount > maxEvents;
        if (truncated)
        {
            // The cutoff is the maxEvents-th smallest timestamp. Every event with that timestamp
            // is kept, so ties can leave more than maxEvents. For example, with maxEvents 3 and
            // times 1,2,2,2,5 the cutoff is 2 and four events remain.
            var cutoff = byCase.Values
                .SelectMany(events => events.Select(activityEvent => activityEvent.Timestamp))
                .OrderBy(timestamp => timestamp)
                .Skip(maxEvents - 1)
                .First();
            foreach (var events in byCase.Values)
                events.RemoveAll(activityEvent => activityEvent.Timestamp > cutoff);
        }

        var traces = new List<EventTrace>(caseOrder.Count);
        long events_ = 0;
        foreach (var caseId in caseOrder)
        {
            // OrderBy is stable, so events with equal timestamps keep their source order.
            var events = byCase[caseId].OrderBy(activityEvent => activityEvent.Timestamp).ToList();
            if (events.Count == 0)
                continue;
            // Counted after the cut, so Events matches what is returned rather than the input
            // total.
            events_ += events.Count;
            traces.Add(new EventTrace(caseId, events));
        }

        return new MergedTraces(traces, events_, truncated);
    }
}

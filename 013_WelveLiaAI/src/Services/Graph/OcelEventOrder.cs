using WelveLia.AI.Models.Ocel;

namespace WelveLia.AI.Services.Graph;

public static class OcelEventOrder
{
    // Deterministic event order: timestamp, then Seq, then the ordinal event id as the
    // final tie-break.
    public static IOrderedEnumerable<OcelEvent> OrderByEventOrder(this IEnumerable<OcelEvent> events)
    {
        // The id as the last key keeps the result independent of input order when timestamp and
        // Seq both tie.
        return events
            .OrderBy(ocelEvent => ocelEvent.Timestamp)
            .ThenBy(ocelEvent => ocelEvent.Seq)
            .ThenBy(ocelEvent => ocelEvent.EventId.ToString(), StringComparer.Ordinal);
    }

    // Link order: event id, then object type, then object id, all compared ordinally so the
    // order does not depend on the host culture.
    public static IOrderedEnumerable<OcelEventObject> OrderByLinkOrder(this IEnumerable<OcelEventObject> links)
    {
        // Sorting on the event id first keeps each event's links together.
        return links
            .OrderBy(link => link.EventId.ToString(), StringComparer.Ordinal)
            .ThenBy(link => link.ObjectType, StringComparer.Ordinal)
            .ThenBy(link => link.ObjectId, StringComparer.Ordinal);
    }
}

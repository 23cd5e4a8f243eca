/*
 * Streams the activity-to-activity transitions of one business process within a half-open time
 * window, read from ClickHouse for replay. A count query first measures how many event-to-case
 * links fall in the window, and an empty window ends the stream without running the main query.
 * That count sets a sample weight, which the transition query uses both as a hash modulus and as
 * the weight column returned on each row. Each row yields a ReplayTransition whose duration is the
 * time since the case's previous event.
 */
using ClickHouse.Client.ADO;
using WelveLia.AI.Models.Ocel;
using WelveLia.AI.Services.Ocpm;

namespace WelveLia.AI.Services.Graph;

public sealed partial class OcelEventStore : IOcelEventStore, IOcpmAggregateReader
{
    public async IAsyncEnumerable<ReplayTransition> LoadTransitionsAsync(
        Guid businessProcessId,
        DateTime fromUtc,
        DateTime toUtc,
        int maxTokens,
        string caseObjectType = "Prozessauftrag",
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Table creation is ensured before either query runs, because both queries read
        // ocel_events and ocel_event_objects.
        await EnsureTablesOnceAsync(cancellationToken).ConfigureAwait(false);

        // The window can hold far more link steps than we replay, so once it
        // exceeds ~10× the token budget, events are sampled by hash and each
        // kept transition is weighted accordingly.
        long windowLinks;
        // The count runs on its own connection, which is disposed before the transition query
        // opens another.
        await using (var countConnection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
        await using (var countCommand = countConnection.CreateCommand())
        {
            // An event linked to several objects of the case type is counted once per link,
            // matching the rows the transition query partitions by case object.
            countCommand.CommandText = @"SELECT count()
FROM ocel_events AS e
INNER JOIN ocel_event_objects AS eo USING (business_process_id, event_id)
WHERE e.business_process_id = {business_process_id:UUID}
  AND e.timestamp >= {from:DateTime64(3)}
  AND e.timestamp < {to:DateTime64(3)}
  AND eo.object_type = {case_object_type:String}";
            AddParameter(countCommand, "business_process_id", businessProcessId);
            AddParameter(countCommand, "from", fromUtc);
            AddParameter(countCommand, "to", toUtc);
            AddParameter(countCommand, "case_object_type", caseObjectType);
            var windowLinksObj = await countCommand.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
            windowLinks = Convert.ToInt64(windowLinksObj);
        }

        // With no links there are no transitions, so the stream ends with nothing yielded.
        if (windowLinks == 0)
        {
            yield break;
        }

        var budget = maxTokens * 10L;
        // Example: maxTokens 1000 gives a budget of 10000, so 50000 links give a rate of 0.02 and
        // a weight of 50, while 8000 links give a rate of 1 and a weight of 1.
        var sampleRate = windowLinks > budget ? (double)maxTokens / windowLinks : 1d;
        var sampleWeight = sampleRate < 1d ? Math.Max(1, (int)Math.Round(1d / sampleRate)) : 1;
        // When sampling, the hash filter sits in the inner WHERE, so lagInFrame pairs consecutive
        // sampled events of a case rather than adjacent raw events. Rows with no predecessor are
        // dropped, and results are ordered by time and capped at maxTokens.
        var sql = sampleRate < 1d
            ? @"SELECT source_activity, target_activity, ts, source_ts, case_id, {weight:Int32} AS weight
FROM (
    SELECT
        eo.object_id AS case_id,
        e.activity AS target_activity,
        e.timestamp AS ts,
        lagInFrame(e.activity) OVER (PARTITION BY eo.object_id ORDER BY e.timestamp, e.seq, toString(e.event_id)
            ROWS BETWEEN UNBOUNDED PRECEDING AND UNBOUNDED FOLLOWING) AS source_activity,
        lagInFrame(e.timestamp) OVER (PARTITION BY eo.object_id ORDER BY e.timestamp, e.seq, toString(e.event_id)
            ROWS BETWEEN UNBOUNDED PRECEDING AND UNBOUNDED FOLLOWING) AS source_ts
    FROM ocel_events AS e
    INNER JOIN ocel_event_objects AS eo USING (business_process_id, event_id)
    WHERE e.business_process_id = {business_process_id:UUID}
      AND e.timestamp >= {from:DateTime64(3)}
      AND e.timestamp < {to:DateTime64(3)}
      AND eo.object_type = {case_object_type:String}
      AND cityHash64(toString(e.event_id)) % {weight:Int32} = 0
)
WHERE source_activity IS NOT NULL AND source_activity != ''
ORDER BY ts
LIMIT {limit:Int32}"
            : @"SELECT source_activity, target_activity, ts, source_ts, case_id, {weight:Int32} AS weight
FROM (
    SELECT
        eo.object_id AS case_id,
        e.activity AS target_activity,
        e.timestamp AS ts,
        lagInFrame(e.activity) OVER (PARTITION BY eo.object_id ORDER BY e.timestamp, e.seq, toString(e.event_id)
            ROWS BETWEEN UNBOUNDED PRECEDING AND UNBOUNDED FOLLOWING) AS source_activity,
        lagInFrame(e.timestamp) OVER (PARTITION BY eo.object_id ORDER BY e.timestamp, e.seq, toString(e.event_id)
            ROWS BETWEEN UNBOUNDED PRECEDING AND UNBOUNDED FOLLOWING) AS source_ts
    FROM ocel_events AS e
    INNER JOIN ocel_event_objects AS eo USING (business_process_id, event_id)
    WHERE e.business_process_id = {business_process_id:UUID}
      AND e.timestamp >= {from:DateTime64(3)}
      AND e.timestamp < {to:DateTime64(3)}
      AND eo.object_type = {case_object_type:String}
)
WHERE source_activity IS NOT NULL AND source_activity != ''
ORDER BY ts
LIMIT {limit:Int32}";

        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        AddParameter(command, "business_process_id", businessProcessId);
        AddParameter(command, "from", fromUtc);
        AddParameter(command, "to", toUtc);
        AddParameter(command, "case_object_type", caseObjectType);
        AddParameter(command, "limit", maxTokens);
        // The same weight value is the modulus in the sampled query and the constant weight column
        // in both queries.
        AddParameter(command, "weight", sampleWeight);

        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            var ts = OcelTimestamps.ReadUtc(reader["ts"]);
            // When source_ts comes back as DBNull, the sojourn stays at 0.
            var tsSource = reader["source_ts"];
            double sojournMs = 0;
            if (tsSource is not System.DBNull)
            {
                var sourceTs = OcelTimestamps.ReadUtc(tsSource);
                // Negative gaps are clamped to 0; for example, a target at 10:00:05 after a source
                // at 10:00:02 gives 3000 ms.
                sojournMs = Math.Max(0, (ts - sourceTs).TotalMilliseconds);
            }

            // Null text values become empty strings, so a transition never carries null activity
            // or case identifiers.
            yield return new ReplayTransition(
                SourceActivity: reader["source_activity"].ToString() ?? string.Empty,
                TargetActivity: reader["target_activity"].ToString() ?? string.Empty,
                TimestampUtc: ts,
                Weight: Convert.ToInt32(reader["weight"]),
                DurationMs: sojournMs,
                CaseId: reader["case_id"].ToString() ?? string.Empty);
        }
    }
}

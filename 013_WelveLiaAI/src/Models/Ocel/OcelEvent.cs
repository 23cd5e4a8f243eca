namespace WelveLia.AI.Models.Ocel;

/// <summary>
/// A master event in the product's own event table; the canonical source of truth for the app.
///
/// The terminology intentionally matches UiPath Process Mining's persisted ODE event table
/// (<c>uipath-mining-events-native</c>: <c>Activity</c>, <c>Timestamp</c>, <c>BusinessProcessId</c>,
/// <c>SourceSystem</c>). A UiPath export maps 1:1 onto this shape, and <see cref="EndTimestamp"/>
/// maps onto ODE's optional <c>end_timestamp</c>. Native duplicate rejection on business identity
/// (Case + Activity + Timestamp) is mirrored here by the ETL-time canonicalisation plus the DB
/// unique index over that triple.
/// </summary>
public sealed record OcelEvent(
    Guid      BusinessProcessId,
    Guid      EventId,
    DateTime  Timestamp,
    string    Activity,
    string    SourceSystem,

    /// <summary>Attribution confidence tier from the 4-rule AttributionEngine pipeline.</summary>
    AttributionTier AttributionTier,

    /// <summary>
    /// Optional phase duration in seconds when the source export provides activity end time.
    /// Null when this row is a milestone point without paired start/end timestamps.
    /// </summary>
    long? DurationSeconds,

    /// <summary>Overflow columns not mapped to a dedicated field.</summary>
    Dictionary<string, string> Metadata,
    DateTime  ProcessedAt,

    /// <summary>ETL import provenance.</summary>
    Guid?     IngestionJobId = null,

    /// <summary>ETL ordering tiebreaker within one timestamp second.</summary>
    int       Seq            = 0,

    /// <summary>
    /// Optional phase end time from the source export; null for milestone points or directly computed
    /// OCEL 2.0 import derivations. When present, <c>(EndTimestamp - Timestamp).TotalSeconds</c> must
    /// equal <see cref="DurationSeconds"/>.
    /// </summary>
    DateTime? EndTimestamp   = null);

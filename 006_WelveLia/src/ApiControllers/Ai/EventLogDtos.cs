/*
 * Response records for event-log endpoints: the available attribute keys, source systems and
 * tiers, attribute values with a more-values flag, and an analysis time window.
 */
namespace WelveLia.ApiControllers.Ai;

public sealed record EventLogSchemaDto(IReadOnlyList<string> AttributeKeys, IReadOnlyList<string> SourceSystems, IReadOnlyList<string> Tiers);

public sealed record EventLogAttributeValuesDto(IReadOnlyList<string> Values, bool HasMore);

public sealed record AnalysisScopeDto(
    DateTime? From,
    DateTime? To,
    DateTime? DataSpanStart,
    DateTime? DataSpanEnd,
    int WindowDays,
    string Anchor,
    bool HasWindow);

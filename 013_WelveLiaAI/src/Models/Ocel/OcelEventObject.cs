/*
 * Positional record linking an event to an object, with a qualifier, confidence, split percentage
 * and attribution tier.
 */
namespace WelveLia.AI.Models.Ocel;

public sealed record OcelEventObject(
    Guid BusinessProcessId,
    Guid EventId,
    string ObjectId,
    string ObjectType,
    string Qualifier,
    float Confidence,
    float SplitPct,
    AttributionTier Tier,
    Guid? IngestionJobId = null);

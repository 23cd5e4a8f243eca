/*
 * Input item for instance matching: a typed object id with display text.
 */
namespace WelveLia.AI.Services.EntityResolution;

public sealed record ObjectInstanceCandidate(
    string ObjectType, string ObjectId, string DisplayText,
    IReadOnlyDictionary<string, string>? Attributes = null);

/*
 * Result pair linking two typed object ids, with confidence and strategy.
 */
namespace WelveLia.AI.Services.EntityResolution;

public sealed record ObjectInstanceMatch(
    string TypeA, string IdA, string TypeB, string IdB,
    double Confidence, ResolutionStrategy Strategy);

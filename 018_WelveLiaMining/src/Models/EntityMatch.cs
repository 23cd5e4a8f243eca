/*
 * Links a mined activity name to a map step node with a confidence score.
 */
namespace WelveLia.Mining.Models;

public sealed record EntityMatch(
    string MiningActivity,
    string MapStepName,
    Guid MapStepNodeId,
    double Confidence);

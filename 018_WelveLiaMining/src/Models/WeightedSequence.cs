/*
 * Immutable record pairing a string key and an ordered activity list with an integer weight.
 */
namespace WelveLia.Mining.Models;

public sealed record WeightedSequence(string Key, IReadOnlyList<string> Activities, int Weight);

namespace WelveLia.AI.Models.Ocpm;

/// <summary>
/// Directed count between two object types used for relation or shared event synchronization
/// signals in the ontology.
/// </summary>
public sealed record ObjectTypePairCount(
    string TypeA,
    string TypeB,
    long Count);

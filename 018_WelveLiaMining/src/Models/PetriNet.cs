namespace WelveLia.Mining.Models;

/// <summary>
/// Petri net made of places, transitions and arcs, with an initial and a final place.
/// </summary>
public sealed record PetriNet(
    IReadOnlyList<Place> Places,
    IReadOnlyList<Transition> Transitions,
    IReadOnlyList<Arc> Arcs,
    Place InitialPlace,
    Place FinalPlace);

public sealed record Place(string Id, string? Label = null);

public sealed record Transition(string Id, string ActivityName, bool IsSilent = false);

/// <summary>
/// SourceId and TargetId hold Place or Transition Ids; Direction says which of the two is the
/// place.
/// </summary>
public sealed record Arc(string SourceId, string TargetId, ArcDirection Direction);

public enum ArcDirection
{
    PlaceToTransition,
    TransitionToPlace
}

/*
 * Bundles a Petri net with three string-keyed lookups (transitions, input places, output places),
 * all set at initialisation.
 */
using WelveLia.Mining.Models;

namespace WelveLia.Mining.Algorithms;

public sealed class AlignmentContext
{
    public required PetriNet Model { get; init; }
    public required Dictionary<string, List<Transition>> TransitionIndex { get; init; }
    public required Dictionary<string, List<string>> InputPlaces { get; init; }
    public required Dictionary<string, List<string>> OutputPlaces { get; init; }
}

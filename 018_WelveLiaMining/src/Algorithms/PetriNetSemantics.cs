#nullable enable

using System.Collections.Generic;
using System.Linq;
using WelveLia.Mining.Models;

namespace WelveLia.Mining.Algorithms;

/// <summary>
/// Shared helpers for Petri net token semantics — enabling, firing, and place indexing.
/// </summary>
public static class PetriNetSemantics
{
    /// <summary>
    /// Builds a lookup dictionary mapping transition IDs to their input (or output) place IDs.
    /// </summary>
    public static Dictionary<string, List<string>> BuildPlaceIndex(
        PetriNet model,
        ArcDirection direction)
    {
        // For place-to-transition arcs the transition is the target. For the other direction it is
        // the source. Either way, the key is always the transition ID.
        System.Func<Arc, string> keySelector = direction == ArcDirection.PlaceToTransition
            ? arc => arc.TargetId
            : arc => arc.SourceId;

        System.Func<Arc, string> valueSelector = direction == ArcDirection.PlaceToTransition
            ? arc => arc.SourceId
            : arc => arc.TargetId;

        // Transitions with no arcs in this direction get no key, so callers must treat a missing
        // entry as an empty list.
        return model.Arcs
            .Where(arc => arc.Direction == direction)
            .GroupBy(keySelector)
            .ToDictionary(
                group => group.Key,
                group => group.Select(valueSelector).ToList());
    }

    /// <summary>
    /// Checks whether a transition is enabled — all its input places have at least one token.
    /// </summary>
    public static bool IsEnabled(
        Transition transition,
        IReadOnlyDictionary<string, int> marking,
        IReadOnlyDictionary<string, List<string>> inputPlaces)
    {
        List<string>? inputs = inputPlaces.GetValueOrDefault(transition.Id);

        // A transition with no input places is always enabled.
        if (inputs is null || inputs.Count == 0)
            return true;

        // A place missing from the marking counts as holding zero tokens.
        return inputs.All(placeId => marking.GetValueOrDefault(placeId) > 0);
    }

    /// <summary>
    /// Fires a transition: removes one token from each input place, adds one token to each output place.
    /// Returns a new marking dictionary (does not mutate the input).
    /// </summary>
    public static Dictionary<string, int> Fire(
        Transition transition,
        IReadOnlyDictionary<string, int> marking,
        IReadOnlyDictionary<string, List<string>> inputPlaces,
        IReadOnlyDictionary<string, List<string>> outputPlaces)
    {
        // The marking is copied so the caller's marking stays unchanged, letting alternative
        // firings branch from the same state.
        var result = new Dictionary<string, int>(marking);

        List<string>? inputs = inputPlaces.GetValueOrDefault(transition.Id) ?? [];

        // Enabling is not checked here. Callers are expected to call IsEnabled first, since this
        // subtracts from every input place regardless.
        foreach (string placeId in inputs)
        {
            result[placeId] = result.GetValueOrDefault(placeId) - 1;
        }

        List<string>? outputs = outputPlaces.GetValueOrDefault(transition.Id) ?? [];

        foreach (string placeId in outputs)
        {
            result[placeId] = result.GetValueOrDefault(placeId) + 1;
        }

        return result;
    }
}

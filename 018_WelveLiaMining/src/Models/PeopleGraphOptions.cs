/*
 * Options for the people graph analyses: three flags, all on by default, plus an optional list of
 * activity pairs that defaults to null.
 */
using System.Collections.Immutable;

namespace WelveLia.Mining.Models;

/// <summary>Options for people graph analysis.</summary>
public sealed record PeopleGraphOptions(
    bool ComputeHandover = true,
    bool ComputeWorkingTogether = true,
    bool ComputeSod = true,
    IReadOnlyList<(string Activity1, string Activity2)>? IncompatiblePairs = null)
{
    /// <summary>
    /// Shared instance built entirely from the parameter defaults; the positional properties are
    /// init-only, so callers cannot change it.
    /// </summary>
    public static PeopleGraphOptions Default { get; } = new();
}

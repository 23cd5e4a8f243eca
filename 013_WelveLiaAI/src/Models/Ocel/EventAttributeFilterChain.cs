/*
 * Groups event-attribute filters under one combinator, splits the valid ones by case or event
 * scope, and builds an order-independent string key from them.
 */
namespace WelveLia.AI.Models.Ocel;

using System;
using System.Collections.Generic;
using System.Linq;

public sealed record EventAttributeFilterChain(
    IReadOnlyList<EventAttributeFilter> Filters,
    AttributeFilterCombinator Combinator = AttributeFilterCombinator.And)
{
    /// <summary>
    /// Recomputed on every access; only valid case-scope filters are kept, so invalid entries never
    /// make the chain non-empty.
    /// </summary>
    public IReadOnlyList<EventAttributeFilter> CaseFilters =>
        Filters.Where(static filter => filter.Scope == AttributeFilterScope.Case && filter.IsValid()).ToList();

    public IReadOnlyList<EventAttributeFilter> EventFilters =>
        Filters.Where(static filter => filter.Scope == AttributeFilterScope.Event && filter.IsValid()).ToList();

    public bool HasCaseFilters => CaseFilters.Count > 0;

    public bool HasEventFilters => EventFilters.Count > 0;

    public bool IsEmpty => !HasCaseFilters && !HasEventFilters;

    public string Fingerprint()
    {
        if (IsEmpty)
        {
            // An empty chain yields an empty key.
            return string.Empty;
        }

        // Ordinal sorting makes the key ignore filter order, but each filter's values stay in
        // their given order.
        var parts = Filters
            .Where(static filter => filter.IsValid())
            .Select(filter => $"{(byte)filter.Scope}:{filter.Key}:{(byte)filter.Op}:{string.Join(',', filter.Values)}")
            .OrderBy(static part => part, StringComparer.Ordinal);

        return $"{(byte)Combinator}|{string.Join(';', parts)}";
    }

    public static readonly EventAttributeFilterChain Empty = new([], AttributeFilterCombinator.And);
}

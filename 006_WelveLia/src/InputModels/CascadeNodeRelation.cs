/*
 * Immutable record linking one node Id to the set of its parent node Ids.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace WelveLia.InputModels;

[DebuggerDisplay("{NodeId}")]
public record CascadeNodeRelation(Guid NodeId, HashSet<Guid> ParentIds)
{
    public Guid NodeId { get; init; } = NodeId;
    public HashSet<Guid> ParentIds { get; init; } = ParentIds;
}

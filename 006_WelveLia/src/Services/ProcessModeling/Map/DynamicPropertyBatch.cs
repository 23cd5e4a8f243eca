/*
 * Pairs a property list with the node types whose templates may refresh it.
 */
using System.Collections.Generic;
using WelveLia.Domain.ProcessModeling.Aggregates;

namespace WelveLia.Services.ProcessModeling.Map;

public sealed record DynamicPropertyBatch(List<NodePropertyState> Properties, IReadOnlyCollection<string> NodeTypes);

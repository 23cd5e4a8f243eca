using WelveLia.AI.Models.Graph;
using WelveLia.Mining.Models;

namespace WelveLia.AI.Services.Intelligence;

/// <summary>An enriched directly-follows graph of a time window and the scope it was built over.</summary>
public sealed record WindowGraphResult(DirectlyFollowsGraph Graph, GraphScope Scope);

/*
 * Builds an enriched directly-follows graph from a discovery context.
 */
using WelveLia.AI.Services.Discovery;
using WelveLia.Mining.Models;

namespace WelveLia.AI.Services.Intelligence;

public interface IDfgEnrichmentService
{
    DirectlyFollowsGraph Enrich(DiscoveryContext context);
}

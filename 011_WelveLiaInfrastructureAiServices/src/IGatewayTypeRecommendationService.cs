/*
 * Declares an async choice of EPC gateway kind from the source nodes, the target node and whether
 * the gateway is a join.
 */
using WelveLia.Infrastructure.Ai.Models.Layout;
using WelveLia.Infrastructure.Ai.Services.Layout.Epc.Normalization;

namespace WelveLia.Infrastructure.Ai.Services.Layout;

public interface IGatewayTypeRecommendationService
{
    Task<EpcNodeKind> DetermineGatewayTypeAsync(
        LayoutNode[] sourceNodes,
        LayoutNode targetNode,
        bool isJoin,
        CancellationToken ct);
}

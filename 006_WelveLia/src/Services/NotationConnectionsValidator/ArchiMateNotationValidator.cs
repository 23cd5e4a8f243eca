/*
 * Decides whether an ArchiMate connection is allowed by reading one cell of the cached rule
 * matrices. The connection type picks a matrix, the source node type picks a row, and the target
 * node type picks a column.
 */
using WelveLia.Services.NotationConnectionsValidator.Models;
using WelveLia.Services.NotationConnectionsValidator.NotationsRule;
using WelveLia.Shared.Helpers;

namespace WelveLia.Services.NotationConnectionsValidator;

public sealed class ArchiMateNotationValidator : NotationBaseValidator
{
    private readonly NotationsRuleService _notationsRuleService;

    public ArchiMateNotationValidator(NotationsRuleService notationsRuleService)
    {
        _notationsRuleService = notationsRuleService;
    }

    public override async Task<CanConnectResponse> CanConnect(CanConnectRequest request, CancellationToken ct)
    {
        var fields = await _notationsRuleService.GetArchiMateRules(ct);

        // When the helper returns null for the tuple, the request fails with
        // InvalidOperationException before any lookup.
        var connectTypeKey = ConnectionTypeHelper.GetArchimateConnectionType(
                                 request.ConnectionType.Item1,
                                 request.ConnectionType.Item2,
                                 request.ConnectionType.Item3) ??
                             throw new InvalidOperationException("Валидируется не существующий тип коннектора нотации.");

        // A type key that no rule file produced throws KeyNotFoundException here.
        var connectionsMatrix = fields.ConnectionsRuleMatrix[connectTypeKey];

        // Rows and columns are both indexed by header position, so a rule file must list its rows
        // in the same order as its header columns. An unknown From or To throws
        // KeyNotFoundException.
        var isCanConnect = connectionsMatrix[fields.NodeTypesIndex[request.From]][
            fields.NodeTypesIndex[request.To]];

        return new CanConnectResponse
        {
            IsCanConnect = isCanConnect
        };
    }
}

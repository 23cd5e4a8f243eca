/*
 * Decides from a CanConnectRequest whether a connection is allowed and returns a
 * CanConnectResponse.
 */
using WelveLia.Services.NotationConnectionsValidator.Models;

namespace WelveLia.Services.Interfaces.NotationConnectionsValidator;

public interface INotationValidator
{
    Task<CanConnectResponse> CanConnect(CanConnectRequest request, CancellationToken ct);
}

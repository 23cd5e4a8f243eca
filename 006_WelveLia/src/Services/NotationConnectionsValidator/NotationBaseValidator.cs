/*
 * Default validator that permits every connection. ArchiMateNotationValidator overrides CanConnect
 * to consult rule files, and subclasses that do not override it inherit this answer.
 */
using WelveLia.Services.Interfaces.NotationConnectionsValidator;
using WelveLia.Services.NotationConnectionsValidator.Models;

namespace WelveLia.Services.NotationConnectionsValidator;

public class NotationBaseValidator : INotationValidator
{
    public virtual async Task<CanConnectResponse> CanConnect(CanConnectRequest request, CancellationToken ct)
    {
        return new CanConnectResponse
        {
            IsCanConnect = true
        };
    }
}

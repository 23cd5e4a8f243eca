/*
 * Carries the single yes-or-no result of a connection check.
 */
namespace WelveLia.Services.NotationConnectionsValidator.Models;

public sealed record CanConnectResponse
{
    public required bool IsCanConnect { get; init; }
}

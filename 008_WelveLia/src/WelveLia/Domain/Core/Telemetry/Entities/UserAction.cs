/*
 * Immutable count of one named action for a hashed user of a client, stamped with its last update
 * time.
 */
namespace WelveLia.Domain.Core.Telemetry.Entities;

public sealed class UserAction {
    public int Id { get; set; }

    public required string ClientId { get; init; }

    public required string UserHash { get; init; }

    public required string ActionName { get; init; }

    public required DateTimeOffset UpdatedOn { get; init; }

    public ulong Count { get; init; }
}

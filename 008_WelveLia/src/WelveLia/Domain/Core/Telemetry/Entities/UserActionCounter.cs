/*
 * Value record of one action counter for a client, user hash and action.
 */
namespace WelveLia.Domain.Core.Telemetry.Entities;

public sealed record UserActionCounter(string ClientId, string UserHash, string ActionName, ulong Count, DateTimeOffset UpdatedOn);

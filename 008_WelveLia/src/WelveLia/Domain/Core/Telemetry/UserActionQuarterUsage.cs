namespace WelveLia.Domain.Core.Telemetry;

/// <summary>
/// Represents a protected user action counter retained after identity cleanup.
/// </summary>
/// <param name="ClientId">Client identifier; null represents pre-client rows.</param>
/// <param name="UserHash">One-way user identity hash.</param>
/// <param name="ActionName">High-level user action name.</param>
/// <param name="Count">Total completed user actions.</param>
/// <param name="UpdatedOn">Last update timestamp.</param>
public sealed record UserActionQuarterUsage(
    string ClientId,
    string UserHash,
    string ActionName,
    long Count,
    DateTimeOffset UpdatedOn);

/*
 * Immutable record of a deployed version and the time it was deployed.
 */
using WelveLia.Domain.Common.Entities;

namespace WelveLia.Domain.Core.Telemetry.Entities;

public sealed class VersionLog : BaseEntity {
    public required string Version { get; init; }

    public required DateTime DeployedAt { get; init; }
}

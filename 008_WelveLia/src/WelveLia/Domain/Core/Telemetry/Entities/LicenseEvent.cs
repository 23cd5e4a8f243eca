/*
 * Immutable telemetry record of one license operation by a hashed user of a client. It stores the
 * license UID and type, a concurrency flag, the method and the time offset. Only Id stays settable
 * after construction.
 */
using WelveLia.Domain.Core.Telemetry.Enums;
using QLicenseCore;

namespace WelveLia.Domain.Core.Telemetry.Entities;

public sealed class LicenseEvent {
    public int Id { get; set; }

    public required string ClientId { get; init; }

    public required string UserHash { get; init; }

    public required string LicenseUid { get; init; }

    public required PMLicenseTypes LicenseType { get; init; }

    public required bool IsConcurrent { get; init; }

    public required LicenseEventOperation Operation { get; init; }

    public required LicenseEventMethod Method { get; init; }

    public required DateTimeOffset OccurredAt { get; init; }
}

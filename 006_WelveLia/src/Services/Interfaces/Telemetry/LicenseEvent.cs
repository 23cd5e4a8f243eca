/*
 * Immutable records that describe a license event's operation and method, and a license's uid,
 * type and concurrency flag.
 */
namespace WelveLia.Services.Interfaces.Telemetry;

public sealed record LicenseEventDetails(Domain.Core.Telemetry.Enums.LicenseEventOperation Operation, Domain.Core.Telemetry.Enums.LicenseEventMethod Method);

public sealed record LicenseDescriptor(string LicenseUid, QLicenseCore.PMLicenseTypes LicenseType, bool IsConcurrent);

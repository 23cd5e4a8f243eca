/*
 * Records one license event for a user: a license descriptor plus event details.
 */
using WelveLia.Common.Interfaces;

namespace WelveLia.Services.Interfaces.Telemetry;

public interface ILicenseTelemetryRecorder : IScopedService
{
    Task Record(Guid userId, LicenseDescriptor license, LicenseEventDetails details, CancellationToken cancelToken = default);
}

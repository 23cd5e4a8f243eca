/*
 * Builds one license journal event from the caller's user ID, license descriptor and operation
 * details, and saves it at once. The user is stored only as a hash computed together with the
 * installation's license UID, and the time comes from the date provider. Any failure except
 * cancellation is logged and swallowed.
 */
using Microsoft.Extensions.Logging;
using WelveLia.Application.Interfaces.Core.Utilits;
using WelveLia.Common.Interfaces;
using WelveLia.Domain.Core.Telemetry.Entities;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Services.Interfaces.Core.Licensing;
using WelveLia.Services.Interfaces.Telemetry;
namespace WelveLia.Services.Telemetry;
/// <summary>
/// Единственная точка записи событий лицензий в журнал телеметрии. Хэширует
/// идентификатор пользователя и привязывает событие к лицензии установки;
/// сбой при записи подавляется, чтобы не прерывать первопричину лицензионной ошибки.
/// </summary>
internal sealed class LicenseTelemetryRecorder(TelemetryDbContext dataContext,
    IMetricsUserHasher userHasher, ILicenseConfigProvider licenseConfigProvider,
    IDateTimeProvider dateTimeProvider, ILogger<LicenseTelemetryRecorder> logger) : ILicenseTelemetryRecorder, IScopedService
{
    /// <inheritdoc />
    public async Task Record(Guid userId, LicenseDescriptor license,
        LicenseEventDetails details, CancellationToken cancelToken = default)
    {
        try
        {
            // This is the same ClientId and hash input the backfill job uses, so events from both
            // writers match per user.
            string clientId = licenseConfigProvider.GetLicenseUid();
            var licenseEvent = new LicenseEvent
            {
                ClientId = clientId,
                UserHash = userHasher.Hash(userId, clientId),
                LicenseUid = license.LicenseUid,
                LicenseType = license.LicenseType,
                IsConcurrent = license.IsConcurrent,
                Operation = details.Operation,
                Method = details.Method,
                OccurredAt = dateTimeProvider.UtcNowOffset
            };
            await dataContext.AddAsync(licenseEvent, cancelToken);
            // SaveChangesAsync also saves any other pending changes tracked by this scoped
            // context.
            await dataContext.SaveChangesAsync(cancelToken);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            // The log holds the raw user ID, while the stored event holds only its hash.
            logger.LogError(ex, "Не удалось записать событие лицензии ({Operation}, {Method}) для пользователя {UserId}",
                details.Operation, details.Method, userId);
        }
    }
}

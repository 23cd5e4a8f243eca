using WelveLia.Common.Interfaces;
using WelveLia.Domain.Core.Audit.Entities;
using WelveLia.Domain.Core.Audit.Enums;

namespace WelveLia.Services.Interfaces.Audit;

/// <summary>
/// Implements the IScopedService marker, so resolve it from a DI scope when calling it outside a
/// request. Archive receives only the log type, so any cut-off date comes from the implementation.
/// </summary>
public interface IAuditArchivingService : IScopedService
{
    /// <summary>
    /// Removes records that have been archived based on the archive ID.
    /// </summary>
    Task RemoveArchivedRecords(Guid initiatorId, Guid auditArchiveId, CancellationToken cancelToken);

    /// <summary>
    /// Archives audit records based on the specified audit log type.
    /// </summary>
    Task Archive(Guid initiatorId, AuditLogType auditLogType, CancellationToken cancelToken);

    /// <summary>
    /// Retrieves an audit archive by its ID.
    /// </summary>
    Task<AuditArchive> GetAuditArchive(Guid auditArchiveId, CancellationToken cancelToken);

    /// <summary>
    /// Checks if there are any records for archiving based on the specified audit log type and target date.
    /// </summary>
    Task<bool> HasRecordsForArchiving(AuditLogType auditLogType, DateTime targetDate, CancellationToken cancelToken);
}

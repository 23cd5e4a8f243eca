/*
 * Scoped audit contract. It pages general, security and API audit records through paginator
 * objects that serve as both input and result, adds records, closes and restores user session
 * tracking, uploads technical data and clears security records.
 */
using System.Threading;
using System.Threading.Tasks;
using WelveLia.Common.Interfaces;
using WelveLia.Domain.Core.Audit.Enums;
using WelveLia.DTOs.Core;
using WelveLia.ViewModels.Audit;

namespace WelveLia.Services.Interfaces;

public interface IAuditService : IScopedService
{
    Task<AuditRecordsPaginator> GetAuditRecords(AuditRecordsPaginator input);
    Task<SecurityAuditRecordsPaginator> GetSecurityAuditRecords(SecurityAuditRecordsPaginator input);
    Task<ApiAuditRecordsPaginator> GetApiAuditRecords(ApiAuditRecordsPaginator input);

    /// <summary>
    /// This is the only member that accepts a cancellation token.
    /// </summary>
    Task CloseUserEntryAuditRecord(string userId, CancellationToken cancellationToken = default);

    Task RestoreUserSessionTracking(string userId, string userName);

    /// <returns>Record ID</returns>
    Task<int> AddAuditRecordAsync(string userName, LoggableAction action, string actionSection, string entityId, string entityName, string comment);

    Task<UploadDataDto> UploadTechnicalData(string settings);

    Task ClearSecurityAuditRecords();
}

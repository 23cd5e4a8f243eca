/*
 * Paged response for the security log, with paging fields from BasePaginator plus that page's
 * audit records and a flag for archiving.
 */
using WelveLia.Domain.Core.Audit.Entities;
using WelveLia.Domain.Core.Audit.Enums;
using WelveLia.ViewModels.Paginator;
using System.Text.Json.Nodes;

namespace WelveLia.Models.Audit;

/// <summary>
/// Response for the security log query
/// </summary>
public sealed class AuditSecurityRecordsResponse : BasePaginator
{
    public bool ArchivingAvailable { get; set; } = false;
    public required AuditSecurityRecordDto[] Data { get; init; }
}

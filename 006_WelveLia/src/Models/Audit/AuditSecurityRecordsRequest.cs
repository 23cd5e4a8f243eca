/*
 * Paging request for security audit records that adds nothing to BasePaginator.
 */
using WelveLia.ViewModels.Paginator;


namespace WelveLia.Models.Audit;

public sealed class AuditSecurityRecordsRequest : BasePaginator
{
}

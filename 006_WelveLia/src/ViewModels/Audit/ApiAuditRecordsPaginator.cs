using System.Collections.Generic;

using WelveLia.ViewModels.Paginator;

namespace WelveLia.ViewModels.Audit;

/// <summary>
/// Модель данных для пагинации записей системы
/// </summary>
public class ApiAuditRecordsPaginator : BasePaginator
{
    /// <summary>
    /// Доступен ли архив 
    /// </summary>
    public bool ArchivingAvailable { get; set; }
    
    /// <summary>
    /// Постраничный список записей
    /// </summary>
    public List<ApiAuditViewModel> AuditRecords { get; set; }
}

/*
 * Extends the paginator with a table id, match columns, an optional rows type, a flag to drop
 * existing rows, and a cache config name.
 */
using WelveLia.Application.DTOs.DataSets;
using WelveLia.ViewModels.Paginator;
using System;

namespace WelveLia.InputModels;

public class GetRowsForImportRequest : BasePaginator
{
    public Guid TableId { get; set; }
    public bool NeedRemoveExistRows { get; set; }
    public MatchColumn[] MatchColumns { get; set; }
    public RowsType? RowsType { get; set; }

    public string CacheSourceConfigName { get; set; }
}

/*
 * Paged result for import row changes, combining a pager, the rows and fields, the kind of rows
 * shown, and a total count.
 */
using WelveLia.Application.DTOs.DataSets;
using WelveLia.Domain.ProcessModeling.Entities.DynamicTable;
using WelveLia.ViewModels.Paginator;

namespace WelveLia.ViewModels.Directory;

public class GetRowChangesForImportViewModel
{
    public Pager Pager { get; set; }
    public GetRowsResponse Result { get; set; }
    public RowsType RowsType { get; set; }
    public int TotalCount { get; set; }
}

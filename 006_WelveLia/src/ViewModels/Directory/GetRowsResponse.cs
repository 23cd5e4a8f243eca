/*
 * Dynamic-table rows exposed as change rows. Each row has an index and a set of cells, and each
 * cell carries column name, alias, field type, and current and previous value.
 */
using System.Collections.Generic;
using WelveLia.Domain.ProcessModeling.Entities.DynamicTable;

namespace WelveLia.ViewModels.Directory;

public class GetRowsResponse
{
    public IEnumerable<DynamicChangeRow> Rows { get; set; }
    /// <summary>
    /// Field descriptions travel alongside the rows rather than inside each cell.
    /// </summary>
    public IEnumerable<DynamicLiteDataFieldViewModel> Fields { get; set; }
}

public class DynamicChangeField
{
    public string ColumnName { get; set; }
    public string ColumnAlias { get; set; }
    public DynamicFieldType FieldType { get; set; }
}

public class DynamicChangeRow
{
    public int RowIndex { get; set; }
    public IEnumerable<DynamicChangeCell> Cells { get; set; }
}

public class DynamicChangeCell
{
    public string ColumnName { get; set; }
    public string ColumnAlias { get; set; }
    public string Value { get; set; }
    /// <summary>
    /// Kept beside Value so that a client can compare the previous content with the new content.
    /// </summary>
    public string OldValue { get; set; }
    public DynamicFieldType FieldType { get; set; }
}

/*
 * Request shapes for editing and importing table data. SaveTableRequest holds one row of per-field
 * TableDataRequest values for a table. ImportTableDataRequest carries whole rows as dictionaries
 * to add or update, plus row keys to remove or update.
 */
using System.ComponentModel.DataAnnotations;

namespace WelveLia.InputModels;

public class SaveTableRequest
{
    [Required]
    public Guid TableId { get; set; }

    public string? ValueKeyField { get; set; }

    public List<TableDataRequest> Data { get; set; }
    
    public string? EditType { get; set; }
}

public class TableDataRequest
{
    [Required]
    public Guid FieldId { get; set; }

    public string? Value { get; set; }
    
    public bool FieldHasKey { get; set; }
}

public class ImportTableDataRequest
{
    [Required]
    public Guid TableId { get; set; }

    public List<Dictionary<string, string>>? DataToAdd { get; set; }

    public List<Dictionary<string, string>>? DataToUpdate { get; set; }

    public List<string>? RowKeysToRemove { get; set; }

    public List<string>? RowKeysToUpdate { get; set; }
}

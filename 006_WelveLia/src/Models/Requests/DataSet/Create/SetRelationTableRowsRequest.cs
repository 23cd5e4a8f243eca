/*
 * Request to write rows into a named relation table, each row a string-keyed dictionary, needing a
 * name and at least one row.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace WelveLia.Models.Requests.DataSet.Create;

public class SetRelationTableRowsRequest
{
    [Required]
    public string RelationTableName { get; set; }
    [Required]
    [MinLength(1, ErrorMessage = "Необходимо добавить хотя бы одну строку.")]
    public List<Dictionary<string, object>> RowsData { get; set; }
}

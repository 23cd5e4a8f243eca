/*
 * Sends changed rows for a data set, at least one, with optional old primary keys given as
 * name-to-string maps.
 */
using System.ComponentModel.DataAnnotations;

namespace WelveLia.Models.Requests.DataSet.Update;

public class UpdateRowsRequest
{
    [Required]
    public Guid DataSetId { get; set; }

    [Required]
    [MinLength(1, ErrorMessage = "Необходимо добавить хотя бы одну строку.")]
    public required List<Dictionary<string,object>> RowsData { get; set; }
    
    public List<Dictionary<string, string>> OldPrimaryKeys { get; set; }
}

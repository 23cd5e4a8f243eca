/*
 * Carries a data set id, a field id and an untyped value whose uniqueness within that field is
 * checked.
 */
using System.ComponentModel.DataAnnotations;

namespace WelveLia.Models.Requests.DataSet.Query;

public class CheckUniqueDataSetValueRequest
{
    [Required]
    public Guid DataSetId { get; set; }
    
    [Required]
    public Guid FieldId { get; set; }
    
    [Required]
    public object Value { get; set; }
}

/*
 * Carries a field id, an untyped value and a data set type for checking that a referenced key
 * value exists.
 */
using System.ComponentModel.DataAnnotations;
using WelveLia.Domain.Common.Enums;

namespace WelveLia.Models.Requests.DataSet.Query;

public class CheckReferenceKeyValueExistRequest
{
    [Required]
    public Guid FieldId { get; set; }
    
    [Required]
    public object Value { get; set; }
    
    [Required]
    public DataSetType DataSetType { get; set; }
}

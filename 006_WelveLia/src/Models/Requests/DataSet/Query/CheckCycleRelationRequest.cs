/*
 * Carries a field id, a candidate value, the current row id and a data set type for a cycle check;
 * value and row id are untyped objects.
 */
using System.ComponentModel.DataAnnotations;
using WelveLia.Domain.Common.Enums;

namespace WelveLia.Models.Requests.DataSet.Query;

public class CheckCycleRelationRequest
{
    [Required]
    public Guid FieldId { get; set; }
    
    [Required]
    public object Value { get; set; }
    
    [Required]
    public object CurrentRowId { get; set; }
    
    [Required]
    public DataSetType DataSetType { get; set; }
}

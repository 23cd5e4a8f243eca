/*
 * Names one field of a data set to sort by, with its direction.
 */
namespace WelveLia.Application.Specifications.DataSet;

public class SortSpecification
{
    public Guid DataSetId { get; set; }
    public string? FieldName { get; set; }
    public SortDirection SortDirection { get; set; }
}

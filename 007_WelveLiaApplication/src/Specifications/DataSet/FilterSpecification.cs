/*
 * Describes one filter condition: a data set's field, a comparison operator and an optional value.
 */
namespace WelveLia.Application.Specifications.DataSet;

public class FilterSpecification
{
    public required Guid DataSetId { get; set; }
    public required string FieldName { get; set; }
    public FilterOperator Operator { get; set; }
    public object? Value { get; set; }
}

/*
 * Describes one tree filter condition: a data set, one of its fields, an operator and an optional
 * value.
 */
using WelveLia.Domain.ProcessModeling.Entities.DataSets;
using DataSetEntity = WelveLia.Domain.ProcessModeling.Entities.DataSets.DataSet;

namespace WelveLia.Application.Specifications.DataSet;

public class TreeFilterSpecification
{
    /// <summary>
    /// Despite its name, this property holds the data set entity itself.
    /// </summary>
    public required DataSetEntity DataSetId { get; set; }
    public required DataSetField Field { get; set; }
    public FilterOperator Operator { get; set; }
    public object? Value { get; set; }
}

/*
 * Records that hold one node's resolved object instance: its data set, row key, name, whether the
 * row is missing, and per-template property values with their state.
 */
using WelveLia.Domain.ProcessModeling.Enums;

namespace WelveLia.Services.ProcessModeling.Map.ObjectSource;

public sealed record ObjectInstancePropertyValue(
    int PropertyTemplateId,
    string Value,
    ObjectInstanceValueState State
);

public sealed record ObjectInstanceResolution(
    Guid NodeId,
    Guid DataSetId,
    string RowKey,
    string Name,
    bool IsRowMissing,
    IReadOnlyList<ObjectInstancePropertyValue> Properties
)
{
    /// <summary>
    /// Values whose state is ColumnMissing are filtered out lazily, and the filter runs again on
    /// each enumeration.
    /// </summary>
    public IEnumerable<ObjectInstancePropertyValue> SourceOwnedProperties =>
        Properties.Where(value => value.State != ObjectInstanceValueState.ColumnMissing);
}

/*
 * Pairs a data set id with a record id of any type.
 */
namespace WelveLia.Domain.ProcessModeling.Entities.DataSets.DataSetProperty;

public class DataSetPropertyValueMetadata 
{
    public required Guid DataSetId { get; set; }
    public required object RecordId { get; set; }
}

/*
 * Groups field additions, updates and removals for one table; each list starts empty, not null.
 */
namespace WelveLia.Application.DTOs.DataSets;

public class TableChangesDto
{
    public List<DataSetFieldDto> FieldsToAdd { get; set; } = [];
    public List<DataSetFieldDto> FieldsToUpdate { get; set; } = [];
    public List<DataSetFieldDto> FieldsToRemove { get; set; } = [];
}

/*
 * Groups data set fields, a change-row count, unique change rows and an optional display order;
 * both lists start empty.
 */
namespace WelveLia.Application.DTOs.DataSets;

public class OrgStructureDataForImport
{
    public List<DataSetFieldDto> Fields { get; set; } = new List<DataSetFieldDto>();

    public int DataSetChangeRowsCount { get; set; }

    public List<DataSetChangeRow> UniqueDataSetChangeRows { get; set; } = new List<DataSetChangeRow>();
    
    public int? DisplayOrder { get; set; }
}

/*
 * A search result table for one data set; Rows stays null until assigned.
 */
namespace WelveLia.Application.DTOs.DataSets;

public class SearchDataSetRowDto(string[] columns, Guid dataSetGuid)
{
    public string[] Columns { get; init; } = columns;
    public IEnumerable<SearchDataRowDto> Rows { get; set; }
    public Guid DataSetId { get; init; } = dataSetGuid;
}

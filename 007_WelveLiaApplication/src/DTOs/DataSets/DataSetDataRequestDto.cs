/*
 * Paging, filtering and sorting request for data set rows. Its lists start empty, and paging
 * defaults to page 1 with 10 rows.
 */
using WelveLia.Domain.Common.Enums;

namespace WelveLia.Application.DTOs.DataSets;

public class DataSetDataRequestDto
{
    public DataSetType DataSetType { get; set; }
    public List<FilterDto> Filters { get; set; } = new();
    public List<SortDto> Sorts { get; set; } = new();

    public int PageNumber { get; set; } = 1;
    public int PageSize { get; set; } = 10;

    public Guid? PropertyId { get; set; }
}

namespace WelveLia.Application.DTOs.DataSets;

/// <summary>
/// A page of catalog data with the ids of the rows to pin.
/// </summary>
public class CatalogDataWithPinnedRowsRequestDto : DataSetDataRequestDto
{
    public IReadOnlyCollection<string> PinnedIds { get; set; } = [];
}

/*
 * Returns one page of a data set: its field definitions, its rows as string-to-string
 * dictionaries, and pagination metadata, plus edit and layout flags.
 */
namespace WelveLia.Application.DTOs.DataSets;

public class DataSetDataResponseDto
{
    public required Guid Id { get; set; }
    public required string DataSetName { get; set; }
    public required List<DataSetFieldDto> Fields { get; set; }
    public required List<Dictionary<string, string>> Data { get; set; }
    public required PaginationMetadata Pagination { get; set; }

    public bool IsAllowToEdit { get; set; }
    public bool IsAdditionalTable { get; set; }
    public int? DisplayOrder { get; set; }
}

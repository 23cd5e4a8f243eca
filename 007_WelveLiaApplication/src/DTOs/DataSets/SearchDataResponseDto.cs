/*
 * Search results from one data set as name-value pairs, optionally marked main.
 */
namespace WelveLia.Application.DTOs.DataSets;

public record SearchDataResponseDto(IEnumerable<KeyValuePair<string, object>> Data, Guid DataSetId, bool IsMain = false);

/*
 * One search hit: raw values plus result groups per data set.
 */
namespace WelveLia.Application.DTOs.DataSets;

public record SearchDataRowDto(object[] Values, IEnumerable<SearchDataResponseDto> Data);

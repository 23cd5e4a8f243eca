/*
 * One page of repository rows for a data set, plus the total record count.
 */
namespace WelveLia.Application.DTOs.DataSets.ObjectSource;

public sealed record ObjectRepositoryRowsDto(
    Guid DataSetId,
    int PageNumber,
    int PageSize,
    int TotalRecords,
    IReadOnlyList<ObjectRepositoryRowDto> Rows
);


/*
 * Record pairing one source with its list of rows and a flag for more rows.
 */
namespace WelveLia.Application.DTOs.DataSets.ObjectSource;

public sealed record ObjectRepositorySearchGroupDto(
    ObjectRepositorySourceDto Source,
    IReadOnlyList<ObjectRepositoryRowDto> Rows,
    bool HasMore);

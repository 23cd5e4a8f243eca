/*
 * Same shape as CatalogPropertyRequestDto, except PropertyId is a Guid rather than an int.
 */
namespace WelveLia.Application.DTOs.DataSets;

public record CatalogPropertyRequestDto2(
    Guid DataSetId,
    Guid MainFieldId,
    Guid? AdditionalFieldId,
    object[] RowIds,
    Guid PropertyId
);

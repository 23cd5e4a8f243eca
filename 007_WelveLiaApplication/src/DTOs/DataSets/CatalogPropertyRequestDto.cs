/*
 * Request naming a data set, its main and optional additional field, selected rows and an integer
 * property.
 */
namespace WelveLia.Application.DTOs.DataSets;

public record CatalogPropertyRequestDto(
    Guid DataSetId,
    Guid MainFieldId,
    Guid? AdditionalFieldId,
    object[] RowIds,
    int PropertyId
);

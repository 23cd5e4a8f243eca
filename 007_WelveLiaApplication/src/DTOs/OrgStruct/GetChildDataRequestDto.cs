/*
 * Positional record with two untyped identifiers and a get-children flag.
 */
namespace WelveLia.Application.DTOs.OrgStruct;

public record GetChildDataRequestDto(
    Guid DataSetId,
    object DataSetIdValue,
    object OrgStructId,
    bool GetChildren);

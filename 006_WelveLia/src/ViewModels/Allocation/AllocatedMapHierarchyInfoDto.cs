/*
 * Carries one map in a hierarchy with its nullable allocated FTE and load percent;
 * AllocationEntryId is left out of JSON when null, and IsAccessDenied defaults to false.
 */
using System.Text.Json.Serialization;

namespace WelveLia.ViewModels.Allocation;

public record AllocatedMapHierarchyInfoDto(
    AllocatedMapItemDto Map,
    decimal? AllocatedFte,
    int? LoadPercent,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    Guid? AllocationEntryId = null,
    bool IsAccessDenied = false);

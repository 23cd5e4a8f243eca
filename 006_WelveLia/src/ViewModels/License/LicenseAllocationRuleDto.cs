/*
 * License allocation rule payloads: a base record, a variant that adds Id, and a record holding
 * only Enable.
 */
using WelveLia.Shared.Enums;
using WelveLia.Shared.Models;
using System.Text.Json.Serialization;

namespace WelveLia.ViewModels.License;

public record LicenseAllocationRuleDto(
    string? Name,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? Description,
    bool Enable,
    IReadOnlyCollection<PolicyFilter>? UserFilters,
    [property: JsonConverter(typeof(JsonStringEnumConverter))]
    LicenseAllocationRuleLicenseTypes LicenseTypes
);

public record LicenseAllocationRuleGetDto(
    Guid Id,
    string? Name,
    string? Description,
    bool Enable,
    IReadOnlyCollection<PolicyFilter>? UserFilters,
    LicenseAllocationRuleLicenseTypes LicenseTypes
)
: LicenseAllocationRuleDto(Name, Description, Enable, UserFilters, LicenseTypes);

public record LicenseAllocationChangeStatusDto(
    bool Enable
);

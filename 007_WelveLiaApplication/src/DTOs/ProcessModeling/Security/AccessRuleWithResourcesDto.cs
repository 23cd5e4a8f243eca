/*
 * Bundles a rule's Guid and name with its user filter list and its resource access entries.
 */
using WelveLia.Shared.Models;

namespace WelveLia.Application.DTOs.ProcessModeling.Security;

public record AccessRuleWithResourcesDto(
    Guid RuleId,
    string RuleName,
    List<PolicyFilter> UserFilters, 
    List<ResourceAccessesDto> ResourceAccesses);

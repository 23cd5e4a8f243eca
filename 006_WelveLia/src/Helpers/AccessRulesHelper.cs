/*
 * Copies an access rule DTO's name, description and enable flag onto the entity and stamps the
 * modification time and user.
 */
using WelveLia.Application.DTOs.ProcessModeling.Security;
using WelveLia.Domain.Core.Security.Entities;
using WelveLia.Shared.Models;

namespace WelveLia.Helpers;

public static class AccessRulesHelper
{
    public static void UpdateAccessRuleStructure(AccessRule accessRule, AccessRuleDto accessRuleDto, DateTime dateTime,
        string userName, List<PolicyFilter>? userFilters)
    {
        accessRule.Name = accessRuleDto.Name;
        accessRule.Description = accessRuleDto.Description;
        accessRule.Enable = accessRuleDto.Enable;

        accessRule.DateModified = dateTime;
        accessRule.ModifiedBy = userName;

        // Filters are replaced wholesale, so passing null clears them.
        accessRule.UserFilters = userFilters;
    }
}

/*
 * Summarizes an access rule, including its filters, its permissions and per-title counts of the
 * resources it allows reading or updating.
 */
using WelveLia.Shared.Models;

namespace WelveLia.Application.DTOs.ProcessModeling.Security;

public record AccessRulesInfoDto(Guid Id, bool Enable, string Name, string? Description, DateTime CreatedDate, List<PolicyFilter> UserFilters, List<string> Permissions, ResourceStatistics ResourceStatistics);
public record ResourceStatistics(List<AccessAllowedResourceStatistics> AllowToRead, List<AccessAllowedResourceStatistics> AllowToUpdate);
public record AccessAllowedResourceStatistics(string Title, int TotalCount);

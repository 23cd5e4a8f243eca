/*
 * Carries one access rule's enabled flag, name, user filters, permission keys and resources.
 */
using WelveLia.Shared.Models;
using System.Text.Json.Serialization;

namespace WelveLia.Application.DTOs.ProcessModeling.Security;

/// <summary>
/// A null Description is left out of the serialized JSON.
/// </summary>
public record AccessRuleDto(bool Enable, string Name, List<PolicyFilter> UserFilters, List<string> PermissionKeys, List<CreateAccessRuleResourceDto> Resources, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Description = null);

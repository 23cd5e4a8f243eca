using WelveLia.Shared.Enums;

namespace WelveLia.Application.DTOs.ProcessModeling.Security;

/// <summary>
/// Like AllowedResourceDto, but also records which kind of resource is meant.
/// </summary>
public record ResourceAccessesDto(string ResourceId, AccessRole Role, AccessRuleResourceType AccessRuleResourceType);

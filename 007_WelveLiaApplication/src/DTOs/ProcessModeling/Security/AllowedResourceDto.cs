/*
 * Pairs a resource ID string with the AccessRole granted on it.
 */
using WelveLia.Shared.Enums;

namespace WelveLia.Application.DTOs.ProcessModeling.Security;

public record AllowedResourceDto(string ResourceId, AccessRole Role);

/*
 * Pairs an access role with access rules given as Id and title.
 */
using WelveLia.Shared.Enums;
using WelveLia.Shared.Models;

namespace WelveLia.Application.DTOs.ProcessModeling.Security;

public record AccessibleResourceInfoDto(AccessRole Role, List<IdTitleDto<Guid>> AccessRules);

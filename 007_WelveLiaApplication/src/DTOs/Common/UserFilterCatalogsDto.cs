/*
 * Three id-title catalogs for users, groups and roles, keyed by string.
 */
using WelveLia.Shared.Models;

namespace WelveLia.Application.DTOs.Common;
public record UserFilterCatalogsDto(IdTitleDto<string>[] Users, IdTitleDto<string>[] Groups, IdTitleDto<string>[] Roles);

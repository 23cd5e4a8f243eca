/*
 * User administration contract: paginated search, Excel export, full and lite lookup by id,
 * creation, update, password change and deletion.
 */
using FluentValidation;
using Microsoft.AspNetCore.Identity;
using WelveLia.Application.DTOs.Core.Identity;
using WelveLia.Application.Interfaces.Core.Security;
using WelveLia.Common.Interfaces;
using WelveLia.Domain.Core.Identity.Enitities;
using WelveLia.InputModels;
using WelveLia.ViewModels.Paginator;
using WelveLia.ViewModels.User;

namespace WelveLia.Infrastructure.Identity.UserCrud;

public interface IUserCrudService : IScopedService
{
    Task<UsersBasePaginator> Search(UserFilterRequest filter, CancellationToken cancellationToken = default);

    Task<byte[]> ExportToExcel(CancellationToken cancellationToken = default);

    Task<UserProfileDto> GetById(string id, CancellationToken cancellationToken = default);

    Task<UserLiteDto> GetByIdLite(string id, CancellationToken cancellationToken = default);

    /// <summary>
    /// The validators, role manager and access services are parameters of each call rather than
    /// members of the service, so every caller must supply them.
    /// </summary>
    Task<string> Create(UserCreateDto dto, IValidator<UserCreateDto> validator, RoleManager<ApplicationRole> roleManager, CancellationToken cancellationToken = default);

    Task Update(string id, UserUpdateDto dto, IValidator<UserUpdateDto> validator, RoleManager<ApplicationRole> roleManager, IAccessRulesCommandService accessRulesCommandService, CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes both the id of the user whose password changes and the id of the user making the
    /// change, so the two can differ.
    /// </summary>
    Task ChangePassword(string changedToUserId, string changedByUserId, UserPasswordChangeDto dto, IValidator<UserPasswordChangeDto> validator, CancellationToken cancellationToken = default);

    /// <summary>
    /// Deletion needs an access-policy service passed in by the caller.
    /// </summary>
    Task Delete(string id, IAccessPolicyService accessPolicyService, CancellationToken cancellationToken = default);
}

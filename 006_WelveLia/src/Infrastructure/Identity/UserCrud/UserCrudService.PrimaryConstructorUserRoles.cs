/*
 * Looks up the role names held by given users, or by every user, and returns them as a map from
 * user id to an array of role names. The single method builds one query over the identity
 * context's user-role links, joins it to the roles table, groups the rows by user id and
 * materializes the result asynchronously.
 */
using Hangfire;
using ICSharpCode.SharpZipLib.Zip;
using LinqKit;
using Mapster;
using MapsterMapper;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.AspNetCore.Identity.UI.Services;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Npgsql;
using WelveLia.Application.Common.Interfaces;
using WelveLia.Application.Common.Models;
using WelveLia.Application.Constants;
using WelveLia.Application.Exceptions;
using WelveLia.Helpers.ADHelper;
using WelveLia.Application.Helpers.LicenseHelper;
using WelveLia.Application.Helpers.UserHelper;
using WelveLia.Application.Models;
using WelveLia.Application.Permissions;
using WelveLia.Application.TaskMining.AgentManagement.Enums;
using WelveLia.Application.TaskMining.AgentManagement.Interfaces;
using WelveLia.Common.Errors;
using WelveLia.Common.Interfaces;
using WelveLia.Domain.Core.Enumerations;
using WelveLia.Domain.Core.Identity.Enitities;
using WelveLia.Domain.Core.Identity.Enitities.Profile;
using WelveLia.Domain.Core.Identity.Enitities.ProfileSetting;
using WelveLia.Domain.Core.MainProcess.Navigations;
using WelveLia.Domain.Core.MainProcess.Processes;
using WelveLia.Domain.Core.MainProcess.ProcessVersions;
using WelveLia.Domain.Core.MMRProcess.Entities;
using WelveLia.Domain.Core.MMRProcess.Enums;
using WelveLia.Domain.Core.MMRProcess.Navigations;
using WelveLia.Domain.Core.MMRProcess.Projects;
using WelveLia.Domain.Core.MMRProcess.Routes;
using WelveLia.Domain.Core.Notification.Messages;
using WelveLia.Domain.Core.TaskMining.Sessions;
using WelveLia.Domain.Exceptions;
using WelveLia.Domain.Validations.CommandValidators;
using WelveLia.Infrastructure.Identity;
using WelveLia.Infrastructure.Identity.Authentication.Strategies.Interface;
using WelveLia.Infrastructure.Identity.Constants;
using WelveLia.Infrastructure.Identity.Data.Extensions;
using WelveLia.Infrastructure.Identity.MailService;
using WelveLia.Infrastructure.Identity.MailService.Models;
using WelveLia.Shared.Constants;
using WelveLia.Shared.Extensions;
using WelveLia.Shared.Extensions.EnumExtensions;
using WelveLia.Shared.Extensions.IdentityExtensions;
using WelveLia.Shared.Extensions.LinqKitExtesions;
using WelveLia.Shared.Extensions.RichTextExtensions;
using WelveLia.Shared.Permissions;
using WelveLia.ViewModels.Executors;
using WelveLia.ViewModels.Models;
using WelveLia.ViewModels.Paginator;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace WelveLia.Infrastructure.Identity.UserCrud
{
    /// <summary>
    /// Represents a service for managing user CRUD operations.
    /// </summary>
    public partial class UserCrudService : IUserCrudService, IScopedService
    {
        /// <summary>
        /// A null userIds applies no filter, so every user with at least one role is returned.
        /// Users with no role rows never appear as keys because the join is inner, so looking up
        /// their id finds no entry.
        /// </summary>
        public async Task<Dictionary<string, string[]>> GetUserRolesByUserIds(IReadOnlyCollection<string> userIds, CancellationToken cancellationToken = default)
        {
            // Kept as a query so the optional filter below becomes part of the same database
            // query.
            var userRoles = _identityContext.UserRoles.AsQueryable();
            if (userIds is not null)
            {
                // An empty but non-null collection returns an empty dictionary without querying,
                // unlike null, which means all users.
                if (userIds.IsEmpty()) return new Dictionary<string, string[]>();
                // Duplicate ids in the input do not duplicate entries, since the filter only tests
                // membership.
                userRoles = userRoles.Where(p => userIds.Contains(p.UserId));
            }

            // Each link is paired with its role by RoleId, then grouped per user: links (u1, r1),
            // (u1, r2), (u2, r1) with r1 named Admin and r2 Viewer give {u1: [Admin, Viewer], u2:
            // [Admin]}. No ordering is applied, so the order within each array is not fixed.
            return await userRoles.Join(_identityContext.Roles, p => p.RoleId, o => o.Id,
                (p, o) => new
                {
                    p.UserId,
                    RoleName = o.Name,
                }).GroupBy(p => p.UserId)
                .ToDictionaryAsync(p => p.Key, o => o.Select(p => p.RoleName).ToArray(), cancellationToken);
        }
    }
}

/*
 * Builds an XLSX export of every user, sorted by user name, with one row per user. It loads the
 * users first, then loads groups, group memberships, role names, active licenses, directory data
 * and audit logs as lookups keyed by user id, and assembles each row from these in memory. A user
 * missing from any lookup still gets a row, with empty or default cells. Once the file bytes
 * exist, a successful export is written to the security log and the bytes are returned.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using WelveLia.Common.Interfaces;
using WelveLia.Domain.Core.Audit.Enums;
using WelveLia.Domain.ProcessModeling.Enums;
using WelveLia.Export;
using WelveLia.Export.Excel;
using WelveLia.Helpers;
using WelveLia.Models.Audit;

namespace WelveLia.Infrastructure.Identity.UserCrud;

public partial class UserCrudService : IUserCrudService, IScopedService
{
    public async Task<byte[]> ExportData(CancellationToken cancellationToken)
    {
        // Only the columns the row needs are projected, so full identity entities are not loaded.
        var users = await context.Users.OrderBy(p => p.UserName).Select(p => new
        {
            p.Id,
            p.UserName,
            p.DisplayName,
            p.Email,
            p.DateCreated,
            p.Inactive
        }).ToArrayAsync(cancellationToken);

        var userIds = users.Select(p => p.Id).ToArray();
        var groups = await GetGroupsCatalog(cancellationToken);
        var userGroupIds = await GetUsersGroupIds(cancellationToken: cancellationToken);
        var userRoles = await GetUsersRoleNames(cancellationToken: cancellationToken);
        var userLicenses = await GetUsersActiveLicenseTypes(cancellationToken: cancellationToken);
        var userActiveDirs = await GetUsersActiveDirectories(cancellationToken: cancellationToken);
        // The collected ids limit the audit log lookup to the users being exported.
        var userLogs = await GetUsersAuditLogs(userIds, cancellationToken);

        var headers = GenerateExcelHeaders(l);
        var usersData = new List<Collection<object>>();

        foreach (var user in users)
        {
            string? userLastActivityUserName = null;
            DateTime? userLastActivity = null;
            // Each log entry is a pair of the acting user name and the activity date. Both stay
            // null for a user with no logged activity, which leaves the last two activity cells
            // empty.
            if (userLogs.TryGetValue(user.Id, out var userLog))
            {
                (userLastActivityUserName, var userLastActivityDate) = userLog;
                userLastActivity = userLastActivityDate;
            }

            // A default ActiveDirectoryData is used for users without a directory entry, so the
            // three directory cells below always have an object to read from.
            var userDirData = userActiveDirs.TryGetValue(user.Id, out var userAdServer)
                ? userAdServer
                : new ADHelper.ActiveDirectoryData();

            var roleNames = userRoles.TryGetValue(user.Id, out var names)
                ? string.Join(", ", names)
                : string.Empty;

            var userGroupId = userGroupIds.TryGetValue(user.Id, out var ids) ? ids : [];
            // Group ids are turned into names through the catalog. For example, ids for "Sales"
            // and "Admins" give "Admins, Sales", and two ids that share one name print it once.
            var groupNames = string.Join(", ", groups
                .Where(p => userGroupId.Contains(p.Key))
                .Select(p => p.Value)
                .OrderBy(p => p)
                .Distinct()
                .ToArray());

            var userLicense = userLicenses.GetValueOrDefault(user.Id);

            // A stored time is converted to server local time and written like 05.03.24 9:07:00,
            // while a null date leaves the cell null.
            var createdFormatted = user.DateCreated?.ToLocalTime()
                .ToString("dd.MM.yy H:mm:ss", CultureInfo.InvariantCulture);
            var lastLoginFormatted = userLastActivity?.ToLocalTime()
                .ToString("dd.MM.yy H:mm:ss", CultureInfo.InvariantCulture);

            // The cell order here has to line up with the headers built earlier, because each
            // value fills the column at its position.
            usersData.Add(new Collection<object>
            {
                user.DisplayName,
                user.UserName,
                user.Email,
                groupNames,
                userDirData.UsesActiveDirectory ? "+" : "-",
                userDirData.ParentGroup,
                userLicense?.Type.GetEnumDescriptionOrName() ?? string.Empty,
                roleNames,
                user.Inactive ? "+" : "-",
                createdFormatted,
                lastLoginFormatted,
                userLastActivityUserName,
                user.Id,
                userDirData.Id
            });
        }

        var data = new ExcelSheetDataDto(l["Users"], headers, usersData);
        var file = new DataExporter(PsFileFormat.Xlsx, data);
        var fileByteArray = await file.GetFileByteArray();
        // The log entry is written only after the file bytes are built, so an export that throws
        // earlier records nothing.
        await logger.LogInfo(new SecurityLogArguments<LoggableAction>
        {
            Action = LoggableAction.Export,
            ActionResult = AuditOperationResult.Success,
            Resource = "User",
            Message = "xlsx"
        }, cancellationToken);
        return fileByteArray;
    }
}

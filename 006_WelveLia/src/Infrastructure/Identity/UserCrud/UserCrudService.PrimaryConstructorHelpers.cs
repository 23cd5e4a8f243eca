/*
 * Helpers for the partial user service: they build localized Excel column headers for a user
 * export, load a role by id, and check that requested group ids exist. GetRole and
 * EnsureGroupsExist throw instead of returning null or false, so callers can go on assuming the
 * role or groups are there. The private UserLicense record pairs a license type with a concurrency
 * flag.
 */
using System.Transactions;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using WelveLia.Api.ViewModels.Profiles;
using WelveLia.Application.Exceptions;
using WelveLia.Application.Messages.GroupCrud;
using WelveLia.Common.Interfaces;
using WelveLia.Domain.Context;
using WelveLia.Domain.Core.Identity.Constants;
using WelveLia.Domain.Core.Identity.Enitities;
using WelveLia.Domain.Core.Identity.Models;
using WelveLia.Domain.Core.Models.Enumeration;
using WelveLia.Export.Excel;
using WelveLia.InputModels;
using WelveLia.SerializationTypes;
using WelveLia.ViewModels;
using WelveLia.ViewModels.Paginator;
using WelveLia.ViewModels.Profiles;
using QLicenseCore;

namespace WelveLia.Infrastructure.Identity.UserCrud;

public partial class UserCrudService : IUserCrudService, IScopedService
{
	 /// <summary>
	 /// Produces fourteen headers, all typed as string cells, and their order here fixes the column
	 /// order. Each label is the localizer's text for its key, so header text follows the current
	 /// culture.
	 /// </summary>
	 private static ExcelSheetTableHeaderDto[] GenerateExcelHeaders(IStringLocalizer localizer)
    {
        return
        [
            new ExcelSheetTableHeaderDto(localizer["DisplayName"], DocumentFormat.OpenXml.Spreadsheet.CellValues.String),
            new ExcelSheetTableHeaderDto(localizer["UserName"], DocumentFormat.OpenXml.Spreadsheet.CellValues.String),
            new ExcelSheetTableHeaderDto(localizer["Email"], DocumentFormat.OpenXml.Spreadsheet.CellValues.String),
            new ExcelSheetTableHeaderDto(localizer["Groups"], DocumentFormat.OpenXml.Spreadsheet.CellValues.String),
            new ExcelSheetTableHeaderDto(localizer["ImportAd"], DocumentFormat.OpenXml.Spreadsheet.CellValues.String),
            new ExcelSheetTableHeaderDto(localizer["GroupAd"], DocumentFormat.OpenXml.Spreadsheet.CellValues.String),
            new ExcelSheetTableHeaderDto(localizer["LicenseType"], DocumentFormat.OpenXml.Spreadsheet.CellValues.String),
            new ExcelSheetTableHeaderDto(localizer["Role"], DocumentFormat.OpenXml.Spreadsheet.CellValues.String),
            new ExcelSheetTableHeaderDto(localizer["Deactivated"], DocumentFormat.OpenXml.Spreadsheet.CellValues.String),
            new ExcelSheetTableHeaderDto(localizer["DateCreated"], DocumentFormat.OpenXml.Spreadsheet.CellValues.String),
            new ExcelSheetTableHeaderDto(localizer["DateLastUpdate"], DocumentFormat.OpenXml.Spreadsheet.CellValues.String),
            new ExcelSheetTableHeaderDto(localizer["ChangedBy"], DocumentFormat.OpenXml.Spreadsheet.CellValues.String),
            new ExcelSheetTableHeaderDto(localizer["InternalId"], DocumentFormat.OpenXml.Spreadsheet.CellValues.String),
            new ExcelSheetTableHeaderDto(localizer["AdId"], DocumentFormat.OpenXml.Spreadsheet.CellValues.String),
        ];
    }

    private async Task<ApplicationRole> GetRole(string roleId, RoleManager<ApplicationRole> roleManager,
        CancellationToken cancellationToken)
    {
        // Matches the role by exact Id. When none is found, the method throws NotFoundException
        // with the message from uai under "UserMustHaveRoles" instead of returning null.
        var user = await roleManager.Roles.FirstOrDefaultAsync(x => x.Id == roleId, cancellationToken);
        return user ?? throw new NotFoundException(uai["UserMustHaveRoles"]);
    }

    //Проверяет наличие групп в БД, и генерирует исключение в случае чего
    private async Task EnsureGroupsExist(IReadOnlyCollection<int> groupIds, CancellationToken cancellationToken)
    {
        // A null or empty list skips the group query entirely, so nothing is checked and nothing
        // is thrown.
        if (groupIds is null || groupIds.Count == 0) return; // при групп нет - выходим

        // Грузим ВСЕ id-шники групп, команда дешёвая
        var allGroups = await _mediator.Send(new GetAllGroupsCommand(), cancellationToken);

        // исключаем уже существующие групп
        var missingGroupIds = groupIds.Where(id => !allGroups.Select(x => x.Id).Contains(id)).ToList();

        // Every requested id absent from the full group list is collected, and duplicates are
        // kept. For example, requesting {1, 5, 5} when groups {1, 2} exist gives [5, 5], and all
        // missing ids are reported in one exception.
        if (missingGroupIds.Count > 0)
            throw new GroupsNotFoundException(missingGroupIds);
    }
    
    
    /// <summary>
    /// As a record, two instances with the same type and flag compare equal.
    /// </summary>
    private sealed record UserLicense(PMLicenseTypes Type, bool IsConcurrent);
}

/*
 * Reads the user groups from the database and exports them as an xlsx workbook. GetList projects
 * each group to its id, name and description, ordered by id, and ExportList reuses that list. The
 * export builds a sheet named with the localized "Groups" text and two string columns for name and
 * description. It then records a successful Export action for the Group resource in the security
 * audit log. The audit entry is written only after the file bytes exist, so a failed export logs
 * nothing.
 */
using WelveLia.ViewModels.UserGroup;
using System.Collections.ObjectModel;
using DocumentFormat.OpenXml.Spreadsheet;
using Microsoft.Extensions.Localization;
using WelveLia.Common.Interfaces;
using WelveLia.Domain.Core.Audit.Enums;
using WelveLia.Domain.Core.Identity.Enitities;
using WelveLia.Domain.ProcessModeling.Enums;
using WelveLia.Export;
using WelveLia.Export.Excel;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Models.Audit;
using WelveLia.Services.Interfaces.Audit;
using LinqToDB.Async;

namespace WelveLia.Services.Groups;

public class GroupService : IGroupService, IScopedService
{
    private readonly PSDatabaseContext _db;
    private readonly ISecurityAuditService _securityAuditService;
    private readonly IStringLocalizer<SharedResource> _localizer;

    public GroupService(
        PSDatabaseContext db,
        ISecurityAuditService securityAuditService,
        IStringLocalizer<SharedResource> localizer)
    {
        _db = db;
        _securityAuditService = securityAuditService;
        _localizer = localizer;
    }

    public async Task<IReadOnlyCollection<UserGroupWithIdViewModel>> GetList(CancellationToken cancellationToken = default)
    {
        // The projection runs in the database query, so only these three columns are loaded.
        var result = await _db.Groups.Select(g => new UserGroupWithIdViewModel()
            {
                Id = g.Id,
                Name = g.Name,
                Description = g.Description
            })
            .OrderBy(g => g.Id)
            .ToListAsync(cancellationToken);
        return result;
    }

    public async Task<byte[]> ExportList(CancellationToken cancellationToken = default)
    {
        var groups = await GetList(cancellationToken);
        
        var headers = new List<ExcelSheetTableHeaderDto>()
        {
            new((string)_localizer["Denomination"], CellValues.String),
            new((string)_localizer["Description"], CellValues.String)
        };

        // Each row's values must follow the header order above: name, then description.
        var data = groups.Select(p => new Collection<object>()
        {
            p.Name,
            p.Description
        }).ToList();
        
        var sheetDto = new ExcelSheetDataDto((string)_localizer["Groups"], headers, data);
        
        var exporter = new DataExporter(PsFileFormat.Xlsx, sheetDto);
        var res = await exporter.GetFileByteArray();
        
        // The Message field records the export format.
        await _securityAuditService.LogInfo(new SecurityLogArguments<LoggableAction>()
        {
            Action = LoggableAction.Export,
            ActionResult = AuditOperationResult.Success,
            Resource = "Group",
            Message = "xlsx"
        }, cancellationToken);
        
        return res;
    }
}

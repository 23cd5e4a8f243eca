/*
 * Serves pages of three audit logs (user actions, API calls and security events) from the audit
 * database, records user entry sessions, deletes old log rows, and builds a password-protected
 * diagnostic zip. Entry sessions are "System"/Entry records: AddAuditRecordAsync opens one, and
 * CloseUserEntryAuditRecord, SetExitTimeToAuditRecordAsync and RestoreUserSessionTracking set or
 * clear its ExitTime. ClearSecurityAuditRecords removes rows older than a lifetime read from
 * security-log settings. UploadTechnicalData fills an in-memory zip through the Add*ToArchive
 * helpers and must call Finish before it reads the bytes. All audit reads and writes share the one
 * injected AuditDbContext, so a SaveChangesAsync in one method also persists changes another
 * method left pending.
 */
using System.Data;
using System.Linq.Expressions;
using System.Text.Json;
using System.Text.RegularExpressions;
using FluentValidation;
using ICSharpCode.SharpZipLib.Zip;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Identity.UI.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using NReco.Csv;
using WelveLia.Application.Interfaces.Core.Utilits;
using WelveLia.Common.Interfaces;
using WelveLia.Domain.Core.Audit.Entities;
using WelveLia.Domain.Core.Audit.Enums;
using WelveLia.DTOs.Core;
using WelveLia.Helpers;
using WelveLia.Infrastructure.Identity;
using WelveLia.Infrastructure.Persistence;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Models;
using WelveLia.SerializationTypes;
using WelveLia.Services.Interfaces;
using WelveLia.Services.Interfaces.Core.Licensing;
using WelveLia.ViewModels;
using WelveLia.ViewModels.Audit;

namespace WelveLia.Services;

public partial class AuditService(AuditDbContext auditDbContext,
PSDatabaseContext psDbContext,
DataProtectionKeysDbContext dbKeys,
UserManager<ApplicationUser> userManager,
IHostEnvironment webHostEnvironment,
ILogger<UsersService> logger,
IDateTimeProvider timeProvider,
ISettingsService settingsService,
ILicenseConfigProvider licenseConfigProvider) : IAuditService, IScopedService
{
    /// <summary>
    /// _auditDb holds every table this class writes; _psDb and _keysDb are only read, for the
    /// diagnostic counts and provider names in GetParametersContent.
    /// </summary>
    private readonly AuditDbContext _auditDb = auditDbContext;
    private readonly PSDatabaseContext _psDb = psDbContext;
    private readonly DataProtectionKeysDbContext _keysDb = dbKeys;
    private readonly UserManager<ApplicationUser> _userManager = userManager;
    private readonly IHostEnvironment _hostEnvironment = webHostEnvironment;
    private readonly ILogger<UsersService> _logger = logger;
    private readonly IDateTimeProvider _timeProvider = timeProvider;
    private readonly ISettingsService _settingsService = settingsService;
    /// <summary>
    /// Supplies the license UID, which becomes the archive password, the first line of appInfo.txt
    /// and part of the archive file name.
    /// </summary>
    private readonly ILicenseConfigProvider rfh = licenseConfigProvider;

    /// <summary>
    /// Lookup from lower-case column keys to property names on the audit models.
    /// </summary>
    private readonly Dictionary<string, string> columnsAndModelsMathing = new Dictionary<string, string>
    {
        { "action", "Type" },
        { "username", nameof(AuditViewModel.UserName) },
        { "userid", "UserId" },
        { "actiontime", "UserId" },
        { "operationobject", "TableName" },
        { "operationresult", "OperationResult" },
        { "message", "Message" }
    };

    /// <summary>
    /// Pages are 1-based: with CountOnPage 20 and CurrentPage 3, Skip is 20 * 2 = 40 and Take is
    /// 20, so records 41–60 of the newest-first order are returned.
    /// </summary>
    public async Task<AuditRecordsPaginator> GetAuditRecords(AuditRecordsPaginator input)
    {
        var auditRecordsQuery = _auditDb.AuditRecords.AsQueryable();

        if (!string.IsNullOrEmpty(input.SearchText))
        {
            // The search text becomes a pattern through GetRegexSymbols and is matched
            // case-insensitively. A record is kept if any one of the three columns matches.
            var regexSymbols = input.SearchText.GetRegexSymbols();
            auditRecordsQuery = auditRecordsQuery.Where(w =>
                Regex.IsMatch(w.UserName, regexSymbols, RegexOptions.IgnoreCase) ||
                Regex.IsMatch(w.Section, regexSymbols, RegexOptions.IgnoreCase) ||
                Regex.IsMatch(w.EntityName, regexSymbols, RegexOptions.IgnoreCase));
        }

        var auditRecords = await auditRecordsQuery.OrderByDescending(o => o.ActionTime)
            .Skip(input.Pager.CountOnPage * (input.Pager.CurrentPage - 1))
            .Take(input.Pager.CountOnPage).ToListAsync();

        // SessionTime is in seconds and stays null while the session is open. For example, entry
        // at 10:00:00 and exit at 10:05:30 give 330.
        input.AuditRecords = auditRecords.Select(s => new AuditViewModel
        {
            ActionTime = s.ActionTime,
            Section = s.Section,
            EntityId = s.EntityId,
            EntityName = s.EntityName,
            UserName = s.UserName,
            ExitTime = s.ExitTime,
            SessionTime = s.ExitTime == null
                        ? null
                        : (s.ExitTime.Value - s.ActionTime).TotalSeconds
        }).ToList();

        // Counts the filtered query before Skip/Take, so TotalCount is the number of search
        // matches, not the size of the page.
        input.TotalCount = await auditRecordsQuery.CountAsync();

        return input;
    }

    /// <summary>
    /// Same search, paging and count steps as GetAuditRecords, applied to the API log. The search
    /// runs over five text columns.
    /// </summary>
    public async Task<ApiAuditRecordsPaginator> GetApiAuditRecords(ApiAuditRecordsPaginator input)
    {
        var apiAuditRecordsQuery = _auditDb.ApiAuditRecords.AsQueryable();

        if (!string.IsNullOrEmpty(input.SearchText))
        {
            var regexSymbols = input.SearchText.GetRegexSymbols();
            apiAuditRecordsQuery = apiAuditRecordsQuery.Where(w =>
                Regex.IsMatch(w.OperationResult, regexSymbols, RegexOptions.IgnoreCase) ||
                Regex.IsMatch(w.UserId, regexSymbols, RegexOptions.IgnoreCase) ||
                Regex.IsMatch(w.UserName, regexSymbols, RegexOptions.IgnoreCase) ||
                Regex.IsMatch(w.Message, regexSymbols, RegexOptions.IgnoreCase) ||
                Regex.IsMatch(w.OperationObject, regexSymbols, RegexOptions.IgnoreCase));
        }

        var apiAuditRecords = await apiAuditRecordsQuery.OrderByDescending(o => o.ActionTime)
            .Skip(input.Pager.CountOnPage * (input.Pager.CurrentPage - 1))
            .Take(input.Pager.CountOnPage).ToListAsync();

        // ActionId carries the numeric enum value and Action its name, so the view gets both
        // forms.
        input.AuditRecords = apiAuditRecords.Select(s => new ApiAuditViewModel
        {
            ActionId = (int)s.Action,
            Action = s.Action.ToString(),
            ActionTime = s.ActionTime,
            Message = s.Message,
            OperationObject = s.OperationObject,
            OperationObjectParams = s.OperationObjectParams,
            OperationObjectId = s.OperationObjectId,
            UserId = s.UserId,
            UserName = s.UserName,
            OperationResult = s.OperationResult,
            ResponseTime = s.ResponseTime
        }).ToList();

        input.TotalCount = await apiAuditRecordsQuery.CountAsync();

        return input;
    }

    public async Task<SecurityAuditRecordsPaginator> GetSecurityAuditRecords(SecurityAuditRecordsPaginator input)
    {
        // One page of the security log, newest first, as GetApiAuditRecords pages the API log.
        var query = _auditDb.SecurityRecords.AsNoTracking();
        // Unlike the other two logs, there is no search filter here; every security record takes
        // part in paging and in the count.
        var records = await query.OrderByDescending(o => o.TimeStamp)
            .Skip(input.Pager.CountOnPage * (input.Pager.CurrentPage - 1))
            .Take(input.Pager.CountOnPage).ToListAsync();

        // The timestamp offset is converted to a UTC DateTime. A missing IP address leaves
        // HostAddress null instead of throwing.
        input.AuditRecords = records.Select(s => new SecurityAuditViewModel
        {
            ActionTime = s.TimeStamp.UtcDateTime,
            Action = s.Action,
            ImportanceLevel = s.Severity.ToString(),
            HostAddress = s.IpAddress?.ToString(),
            OperationSubject = s.UserName,
            OperationObject = s.Resource,
            OperationObjectAddress = s.ResourceId,
            OperationResult = s.ActionResult.ToString(),
            Message = s.Message
        }).ToList();
        input.TotalCount = await query.CountAsync();

        return input;
    }

    /// <summary>
    /// Resolves a user name to the Identity user id. An empty name is returned unchanged. When the
    /// user is not found, or the lookup throws (which is logged and swallowed), the name itself is
    /// returned, so UserId can hold a name.
    /// </summary>
    private async Task<string> GetUserIdByNameAsync(string userName)
    {
        if (string.IsNullOrEmpty(userName))
            return userName;
        ApplicationUser? user = null;
        try
        {
            user = await _userManager.FindByNameAsync(userName);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "An error occured while retrieving user data from database");
        }

        return user is not null ? user.Id : userName;
    }

    /// <summary>
    /// SecurityLogsLifetime is a number of days. A value that does not parse, or is zero or
    /// negative, deletes nothing. With 30, rows older than UtcNow minus 30 days are removed from
    /// all four tables.
    /// </summary>
    public async Task ClearSecurityAuditRecords()
    {
        var securityLogsSettings = await _settingsService.GetSecurityLogsSettings();
        var securityLogLifetime = securityLogsSettings.Setting["SecurityLogsLifetime"];

        if (int.TryParse(securityLogLifetime.Value, out int lifeTime) && lifeTime > 0)
        {
            var comparedTime = DateTime.UtcNow.AddDays(-lifeTime);
            // ExecuteDeleteAsync runs each delete directly in the database without loading
            // entities or calling SaveChangesAsync, and the four deletes run as separate
            // statements. The cutoff uses DateTime.UtcNow rather than _timeProvider.
            var deletedRecordsCount = await _auditDb.AuditRecords.Where(w => w.ActionTime < comparedTime).ExecuteDeleteAsync();
            deletedRecordsCount += await _auditDb.ApiAuditRecords.Where(w => w.ActionTime < comparedTime).ExecuteDeleteAsync();
            deletedRecordsCount += await _auditDb.SecurityAuditRecords.Where(w => w.ActionTime < comparedTime).ExecuteDeleteAsync();
            deletedRecordsCount += await _auditDb.SecurityRecords.Where(w => w.TimeStamp < comparedTime).ExecuteDeleteAsync();
            _logger.LogInformation("Удалено записей в журналах безопасности: {I}", deletedRecordsCount);
        }
    }

    /// <summary>
    /// Only the newest open entry record is closed; any older open ones stay open
    /// (RestoreUserSessionTracking closes all of them). If the user has no open record, nothing
    /// happens.
    /// </summary>
    public async Task CloseUserEntryAuditRecord(string userId, CancellationToken cancellationToken = default)
    {
        var latestRecord = await _auditDb.AuditRecords.Where(x =>
                x.UserId == userId &&
                x.Section == "System" &&
                x.Action == LoggableAction.Entry &&
                x.ExitTime == null)
            .OrderByDescending(x => x.ActionTime)
            .FirstOrDefaultAsync(cancellationToken);

        if (latestRecord is not null)
            await SetExitTimeToAuditRecordAsync(latestRecord.Id, cancellationToken);
    }

    /// <summary>
    /// SaveChangesAsync runs even when no record matches, so it also persists any other changes
    /// pending in the shared context.
    /// </summary>
    public async Task SetExitTimeToAuditRecordAsync(int recordId, CancellationToken cancellationToken = default)
    {
        var auditRecord = await _auditDb.AuditRecords.FirstOrDefaultAsync(p => p.Id == recordId, cancellationToken);

        if (auditRecord is not null)
            auditRecord.ExitTime = _timeProvider.UtcNow;

        await _auditDb.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Закрывает ВСЕ висящие сессии пользователя (если пользователь был завершён сервером или упали сервера)
    /// и продолжает трекинг: если последняя сессия была закрыта менее 30 секунд назад, она открывается заново,
    /// иначе создаётся новая запись входа.
    /// </summary>
    public async Task RestoreUserSessionTracking(string userId, string userName)
    {
        // Runs against the database before the open sessions below are stamped, so only a session
        // closed before this call can qualify. For example, an exit at 12:00:10 seen at 12:00:30
        // (20 s ago) is reopened; seen at 12:00:45 (35 s ago), a new entry record is created
        // instead.
        var recentlyClosedSession = await _auditDb.AuditRecords
            .Where(w =>
                w.UserId == userId &&
                w.Section == "System" &&
                w.Action == LoggableAction.Entry &&
                w.ExitTime != null &&
                w.ExitTime > _timeProvider.UtcNow.AddSeconds(-30))
            .OrderByDescending(o => o.ExitTime)
            .FirstOrDefaultAsync();

        var openSessions = await _auditDb.AuditRecords
            .Where(x =>
                x.UserId == userId &&
                x.Section == "System" &&
                x.Action == LoggableAction.Entry &&
                x.ExitTime == null)
            .OrderByDescending(x => x.ActionTime)
            .ToArrayAsync();

        // Every open session gets the current time as its exit, whatever its age.
        foreach (var record in openSessions)
        {
            record.ExitTime = _timeProvider.UtcNow;
            _auditDb.Update(record);
        }

        // Clearing ExitTime makes the recent session the open one again, keeping its original
        // ActionTime, so SessionTime later spans the gap.
        if (recentlyClosedSession is not null)
        {
            recentlyClosedSession.ExitTime = null;
            _auditDb.Update(recentlyClosedSession);
        }
        else
        {
            // AddAuditRecordAsync saves on the same context, so the closed open sessions are
            // persisted here too. The final save then has nothing left for this branch.
            await AddAuditRecordAsync(userName, LoggableAction.Entry, "System", null, null, null);
        }

        await _auditDb.SaveChangesAsync();
    }

    /// <summary>
    /// Добавляет в журнал запись Аудита
    /// </summary>
    public async Task<int> AddAuditRecordAsync(string userName, LoggableAction action, string actionSection,
    string? entityId, string? entityName, string? comment)
    {
        // UserId comes from the name lookup, so it falls back to the user name for unknown users.
        AuditRecord auditRecord = new AuditRecord();
        auditRecord.UserId = await GetUserIdByNameAsync(userName);
        auditRecord.UserName = userName;
        auditRecord.ActionTime = _timeProvider.UtcNow;
        auditRecord.Action = action;
        auditRecord.Section = actionSection;
        auditRecord.EntityId = entityId;
        auditRecord.Comment = comment;
        auditRecord.EntityName = entityName;

        _auditDb.Add(auditRecord);
        await _auditDb.SaveChangesAsync();
        // The Id is read after the save, so it carries the key assigned by that save.
        return auditRecord.Id;
    }

    /// <summary>
    /// The archive contains appInfo.txt, appsettings.json with passwords masked, web.config, the
    /// caller's settings text as settings.json, and the last three days of logs under logs/. It is
    /// encrypted with the license UID as password. The file name uses the first 8 UID characters
    /// and the local date.
    /// </summary>
    public async Task<UploadDataDto> UploadTechnicalData(string settings)
    {
        var appSettingsPath = Path.Combine(_hostEnvironment.ContentRootPath, "appsettings.json");
        var webConfigPath = Path.Combine(_hostEnvironment.ContentRootPath, "web.config");
        var selbeDexLogFolderPath = Path.Combine(_hostEnvironment.ContentRootPath, "SelbeDexLog");
        var appUid = rfh.GetLicenseUid();

        using (var archiveStream = new MemoryStream())
        await using (var zipOutputStream = new ZipOutputStream(archiveStream))
        {
            zipOutputStream.Password = appUid;

            await AddParametersFileToArchive(zipOutputStream, appUid);
            AddAppSettingsFileToArchive(zipOutputStream, appSettingsPath);
            AddFileToArchive(zipOutputStream, "web.config", ReadFileContent(webConfigPath));
            AddFileToArchive(zipOutputStream, "settings.json", settings);
            AddLogFilesToArchive(zipOutputStream, selbeDexLogFolderPath, _timeProvider.UtcNow);

            // Finish writes the zip directory at the end of the archive, which must happen before
            // ToArray. ToArray still works after Close has closed the MemoryStream.
            zipOutputStream.Finish();
            zipOutputStream.Close();
            var archivedFileData = archiveStream.ToArray();
            var fileType = "application/zip";
            return new UploadDataDto(archivedFileData, fileType, $"selbedex_support_{new string(appUid.Take(8).ToArray())}_{DateTime.Now.Date}.zip");
        }
    }

    /// <summary>
    /// Name of the last migration applied to the audit database, or null when none has been
    /// applied.
    /// </summary>
    private async Task<string> GetMigrationVersion()
    {
        var appliedMigrations = await _auditDb.Database.GetAppliedMigrationsAsync();
        return appliedMigrations.LastOrDefault();
    }

    /// <summary>
    /// FileShare.ReadWrite lets files still held open by other writers be read. Any failure becomes
    /// the entry's text instead of an exception, so the archive is still built when a file is
    /// missing.
    /// </summary>
    private static string ReadFileContent(string filePath)
    {
        try
        {
            using (var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(fileStream, System.Text.Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }
        catch (Exception ex)
        {
            return $"Error reading file: {ex.Message}";
        }
    }

    private async Task AddParametersFileToArchive(ICSharpCode.SharpZipLib.Zip.ZipOutputStream archive, string appUid)
    {
        var parametrsDescription = await GetParametersContent(appUid);
        AddFileToArchive(archive, "appInfo.txt", parametrsDescription);
    }

    /// <summary>
    /// Builds the plain-text summary for appInfo.txt. The PS and TM sections count licenses by type
    /// and report the latest end date.
    /// </summary>
    private async Task<string> GetParametersContent(string appUid)
    {
        var appVersion = AppHelper.GetAppVersion();
        var appMigrationVersion = await GetMigrationVersion();
        var appManualMigrationVersion = _psDb.AppVersions.FirstOrDefault()?.CurrentVersion;
        var osVersion = Environment.OSVersion.VersionString;
        var dbVersion = _psDb.Database.ProviderName;
        var dbKeysVersion = _keysDb.Database.ProviderName;

        // PS лицензии
        var standardPsLicenseCount = await _psDb.UserLicenses.CountAsync(p => p.IsConcurrent == false);
        var concurrentPsLicenseCount = await _psDb.UserLicenses.CountAsync(p => p.IsConcurrent == true);

        var usedPsLicenseCount = await _psDb.UserLicenseRelationships.CountAsync();
        var endDatePsLicenseStandardCount = "-";
        // The maximum end date is queried only when such licenses exist; otherwise "-" is
        // reported.
        if (standardPsLicenseCount > 0)
        {
            var endDatePsLicenseStandard = await _psDb.UserLicenses.Where(p => p.IsConcurrent == false).MaxAsync(x => x.EndDate);
            endDatePsLicenseStandardCount = endDatePsLicenseStandard.ToString();
        }
        var endDatePsLicenseConcurrentCount = "-";
        if (concurrentPsLicenseCount > 0)
        {
            var endDatePsLicenseConcurrent = await _psDb.UserLicenses.Where(p => p.IsConcurrent == true).MaxAsync(x => x.EndDate);
            endDatePsLicenseConcurrentCount = endDatePsLicenseConcurrent.ToString();
        }

        // TM лицензии
        var allTmLicenseCount = await _psDb.MonitorLicenses.CountAsync();
        // A monitor license counts as used when it has a TaskRecorderId.
        var usedTmLicenseCount = await _psDb.MonitorLicenses.CountAsync(x => x.TaskRecorderId != null);
        var endDateMonitorLicenseCount = allTmLicenseCount != 0 ? (await _psDb.MonitorLicenses.MaxAsync(x => x.EndDate)).ToString() : "-";



        var diagnosticInfo =
            $"App UID: {appUid}\n" +
            $"App Version: {appVersion}\n" +
            $"App Migration Version: {appMigrationVersion}\n" +
            $"App Manual Migration Version: {appManualMigrationVersion}\n" +
            $"OS Version: {osVersion}\n" +
            $"DB Version: {dbVersion}\n" +
            $"DB Keys Version: {dbKeysVersion}\n" +
            $"-------WelveLia Licenses-------\n" +
            $"PS License Count (standard): {standardPsLicenseCount}\n" +
            $"PS License Count (concurrent): {concurrentPsLicenseCount}\n" +
            $"Used PS License Count: {usedPsLicenseCount}\n" +
            $"End Date PS License: {endDatePsLicenseStandardCount}\n" +
            $"-------Task Mining Licenses----------\n" +
            $"All TM License Count: {allTmLicenseCount}\n" +
            $"Used TM License Count: {usedTmLicenseCount}\n" +
            $"End Date TM License: {endDateMonitorLicenseCount}\n";
        return diagnosticInfo;
    }

    private static void AddLogFilesToArchive(ICSharpCode.SharpZipLib.Zip.ZipOutputStream archive, string selbeDexLogFolderPath, DateTime utcNow)
    {
        // Takes only *.log files in the folder itself, not subfolders, whose creation time falls
        // within three days of utcNow.
        var files = Directory.GetFiles(selbeDexLogFolderPath, "*.log")
            .Where(file => new FileInfo(file).CreationTimeUtc >= utcNow.AddDays(-3));
        foreach (var file in files)
        {
            var relativePath = Path.GetRelativePath(selbeDexLogFolderPath, file);
            // Zip entry names use forward slashes whatever the platform separator is.
            relativePath = relativePath.Replace(Path.DirectorySeparatorChar, '/');
            AddFileToArchive(archive, $"logs/{relativePath}", ReadFileContent(file));
        }
    }

    /// <summary>
    /// PutNextEntry opens the entry that the following writes go to.
    /// </summary>
    private static void AddFileToArchive(ICSharpCode.SharpZipLib.Zip.ZipOutputStream archive, string fileName, string content)
    {
        var entry = new ZipEntry(fileName);

        archive.PutNextEntry(entry);

        // leaveOpen keeps the zip stream usable after the writer is disposed. Flush must come
        // before CloseEntry, or buffered text would be lost from this entry.
        using (var writer = new StreamWriter(archive, System.Text.Encoding.UTF8, -1, leaveOpen: true))
        {
            writer.Write(content);
            writer.Flush();
            archive.CloseEntry();
        }
    }

    private static void AddAppSettingsFileToArchive(ICSharpCode.SharpZipLib.Zip.ZipOutputStream archive, string appSettingsPath)
    {
        var json = ReadFileContent(appSettingsPath);
        json = ReplacePasswordsInJson(json); // Замена паролей
        AddFileToArchive(archive, "appsettings.json", json);
    }

    /// <summary>
    /// Masks everything from "Password=" up to the next semicolon. For example,
    /// "Server=x;Password=abc;Db=y" becomes "Server=x;Password=********;Db=y". The match is
    /// case-sensitive.
    /// </summary>
    private static string ReplacePasswordsInJson(string jsonContent)
    {
        var passwordRegex = new Regex(@"(?<=Password=)[^;]+");
        return passwordRegex.Replace(jsonContent, "********");
    }
}

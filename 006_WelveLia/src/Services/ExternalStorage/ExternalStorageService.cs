/*
 * Manages stored files: it lists them, uploads them into folders (including system folders created
 * on demand), renames aliases, deletes them, hands out time-limited download tokens and reports
 * where files are referenced in process maps. File metadata lives in database rows, while the
 * bytes go through the object storage abstraction under the same Guid as the row. Uploads run
 * through one static lock. Inside it, Validate checks size, extension, name, free capacity and
 * duplicate titles before anything is written. Successful and failed actions are written to the
 * security audit service, using a "title.ext (size)" message built by the size formatter at the
 * end.
 */
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using WelveLia.Application.Exceptions;
using WelveLia.Application.Exceptions.Concrete;
using WelveLia.Projections.Models.Properties;
using WelveLia.Common;
using WelveLia.Domain.Core.Audit.Enums;
using WelveLia.Domain.ProcessModeling.Entities.Map;
using WelveLia.Domain.ProcessModeling.Aggregates;
using WelveLia.Domain.ProcessModeling.Entities;
using WelveLia.Infrastructure.Identity;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Models.Audit;
using WelveLia.Services.Interfaces;
using WelveLia.Services.Interfaces.Audit;
using WelveLia.Shared;
using WelveLia.Shared.DTOs.ProcessModeling.Properties.FileEntity;
using WelveLia.ViewModels;
using WelveLia.ViewModels.Storage;
using System.Text.Json;
using MapNodeDto = WelveLia.Application.DTOs.ProcessModeling.Map.MapNodeDto;
using MapProjection = WelveLia.Projections.Models.MapProjection;

namespace WelveLia.Services.ExternalStorage;

/// <summary>
/// Every dependency comes from the primary constructor. The service keeps no per-request state of
/// its own besides the data protector, which is derived once per instance.
/// </summary>
public class ExternalStorageService(
    PSDatabaseContext dbContext,
    ISystemStaticRulesService systemStaticRulesService,
    IStringLocalizer<SharedResource> localizer,
    UserManager<ApplicationUser> userManager,
    IObjectStorage objectStorage,
    ISecurityAuditService securityAuditService,
    ISettingsService settingsService,
    IDataProtectionProvider dataProtectionProvider,
    ILogger<ExternalStorageService> logger
) : IExternalStorageService
{
    /// <summary>
    /// Recorded as the deleting user when DeleteSystemFiles marks rows, since those deletions have
    /// no calling user.
    /// </summary>
    private const string SystemDeleteUserId = "system";
    /// <summary>
    /// Tokens are protected under the purpose string "ExternalStorageService". DownloadAsStream can
    /// only unprotect tokens made by a protector with that same purpose.
    /// </summary>
    private readonly IDataProtector _dataProtector = dataProtectionProvider.CreateProtector(nameof(ExternalStorageService));

    /// <summary>
    /// Returns the files that sit in no folder (FolderId is null), newest first, as projected by
    /// ProjectFiles.
    /// </summary>
    public async Task<IReadOnlyCollection<StorageFileGetDto>> GetList(CancellationToken cancellationToken = default)
    {
        var list = await ProjectFiles(dbContext.StorageFiles.Where(p => p.FolderId == null))
            .ToArrayAsync(cancellationToken);

        return list;
    }

    /// <summary>
    /// Same projection and ordering as GetList, limited to one folder. An unknown folder id simply
    /// yields an empty collection.
    /// </summary>
    public async Task<IReadOnlyCollection<StorageFileGetDto>> GetByFolder(Guid folderId, CancellationToken cancellationToken = default)
    {
        var list = await ProjectFiles(dbContext.StorageFiles.Where(p => p.FolderId == folderId))
            .ToArrayAsync(cancellationToken);

        return list;
    }

    /// <summary>
    /// Looks up a folder by its system key and returns its id, or creates it on first use. The user
    /// is verified only when a folder must be created, and the new folder's display name comes from
    /// StorageSystemFolders.ResolveName.
    /// </summary>
    public async Task<Guid> GetOrCreateSystemFolder(string systemKey, string userId, CancellationToken cancellationToken = default)
    {
        var existingFolderId = await dbContext.StorageFolders
            .Where(folder => folder.SystemKey == systemKey)
            .Select(folder => (Guid?)folder.Id)
            .FirstOrDefaultAsync(cancellationToken);

        if (existingFolderId.HasValue)
        {
            return existingFolderId.Value;
        }

        await EnsureUserIsExists(userId);

        var newFolder = new StorageFolder
        {
            Name = StorageSystemFolders.ResolveName(systemKey),
            SystemKey = systemKey,
            CreateUserId = userId
        };

        await dbContext.StorageFolders.AddAsync(newFolder, cancellationToken);
        await dbContext.SaveChangesAsync(cancellationToken);

        return newFolder.Id;
    }

    /// <summary>
    /// Resolves (or creates) the system folder first so that Upload receives a real folder id and
    /// its duplicate-name check runs within that folder.
    /// </summary>
    public async Task<Guid> UploadToSystemFolder(string systemKey, string userId, IFormFile file, CancellationToken cancellationToken = default)
    {
        var folderId = await GetOrCreateSystemFolder(systemKey, userId, cancellationToken);
        var uploadedFileId = await Upload(userId, file, folderId, cancellationToken);

        return uploadedFileId;
    }

    /// <summary>
    /// Shared projection for the list queries. It orders by creation date descending and maps only
    /// the columns the DTO needs, so the query does not load whole entities.
    /// </summary>
    private static IQueryable<StorageFileGetDto> ProjectFiles(IQueryable<StorageFile> query)
    {
        return query
            .OrderByDescending(p => p.DateCreated)
            .Select(p => new StorageFileGetDto(
                p.Id,
                p.Title,
                p.Extension,
                p.DateCreated,
                p.Length,
                p.Alias)
            );
    }

    /// <summary>
    /// Total comes from settings and used space is the sum of all stored file lengths. Neither
    /// value is clamped, so used can exceed total.
    /// </summary>
    public async Task<StorageCapacityStatisticsDto> GetCapacityStatistics(CancellationToken cancellationToken = default)
    {
        var totalCapacity = await settingsService.GetStorageCapacityBytes(cancellationToken);
        var usedCapacity = await GetStorageCurrentTotalSize(cancellationToken);

        return new StorageCapacityStatisticsDto(totalCapacity, usedCapacity);
    }


    /// <summary>
    /// Uploads one file and returns the new file id. Validation, the user check, the database
    /// insert, the object write and the audit entry all happen while holding the static semaphore.
    /// </summary>
    public async Task<Guid> Upload(
        string userId,
        IFormFile file,
        Guid? folderId = null,
        CancellationToken cancellationToken = default)
    {
        // The wait sits outside the try so that a cancelled wait never reaches the finally and
        // never releases a slot it did not take.
        await _semaphoreSlim.WaitAsync(cancellationToken);

        try
        {
            if (file == null || string.IsNullOrEmpty(file.FileName))
                throw new BusinessValidationException("file is required");

            // For "report.PDF", extension is ".PDF" and fileName is "report".
            var extension = Path.GetExtension(file.FileName);
            var fileName = Path.GetFileNameWithoutExtension(file.FileName);

            // Validate receives the extension with its dot, as Path.GetExtension returns it. It
            // throws before anything is stored if the extension is empty or not allowed, so the
            // slice below always has at least one character to skip.
            await Validate(fileName, file.Length, extension, folderId, cancellationToken);

            await EnsureUserIsExists(userId);

            // The dot is stripped and the extension is lower-cased for storage: ".PDF" becomes
            // "pdf". The title keeps its original casing.
            var entity = new StorageFile
            {
                CreateUserId = userId,
                Extension = extension[1..].ToLower(),
                Title = fileName,
                Length = file.Length,
                FolderId = folderId
            };

            // Adding the entity first gives it the Id that the object storage uses as the key for
            // the bytes.
            await dbContext.AddAsync(entity, cancellationToken);

            await objectStorage.Add(entity.Id, file, cancellationToken);

            // The row is committed only after the object write returns. An exception from the
            // object store therefore leaves no saved row behind.
            await dbContext.SaveChangesAsync(cancellationToken);

            await securityAuditService.LogInfo(new SecurityLogArguments<LoggableAction>
            {
                Action = LoggableAction.Upload,
                ActionResult = AuditOperationResult.Success,
                Resource = nameof(StorageFile),
                ResourceId = entity.Id.ToString(),
                Message = GenerateAuditMessage(entity.Title, entity.Extension, entity.Length)
            }, cancellationToken);

            return entity.Id;
        }
        finally
        {
            _semaphoreSlim.Release();
        }
    }


    /// <summary>
    /// Content of a download token. ExpiredAt defaults to one day after the moment the record is
    /// constructed.
    /// </summary>
    internal record StorageFileDownloadPayload(string UserId, Guid FileId)
    {
        public DateTime ExpiredAt { get; init; } = DateTime.UtcNow.AddDays(1);
    }

    /// <summary>
    /// Checks that the user and the file exist, records a Download audit entry at this point, and
    /// returns the protected JSON payload as an opaque token string.
    /// </summary>
    public async Task<string> GenerateDownloadToken(
        string userId,
        Guid fileId,
        CancellationToken cancellationToken)
    {
        await EnsureUserIsExists(userId);

        var entity = await dbContext.StorageFiles
            .Select(p => new
            {
                p.Id,
                p.Title,
                p.Extension,
                p.Length,
                p.Alias
            })
            .FirstOrDefaultAsync(p => p.Id == fileId, cancellationToken)
            ?? throw new NotFoundException(localizer["FileNotFound"]);

        // The serialized JSON carries UserId, FileId and the expiry time. The token is that JSON
        // after protection.
        var payload = JsonSerializer.Serialize(new StorageFileDownloadPayload(userId, fileId));

        await securityAuditService.LogInfo(new SecurityLogArguments<LoggableAction>
        {
            Action = LoggableAction.Download,
            ActionResult = AuditOperationResult.Success,
            Resource = nameof(StorageFile),
            ResourceId = entity.Id.ToString(),
            Message = GenerateAuditMessage(entity.Title, entity.Extension, entity.Length),
            Payload = new { entity.Alias }
        }, cancellationToken);

        var token = _dataProtector.Protect(payload);

        return token;
    }

    /// <summary>
    /// Turns a token from GenerateDownloadToken back into a stream plus file name. Any failure to
    /// unprotect or parse the token is logged and reported to the caller only as
    /// AccessDeniedException.
    /// </summary>
    public async Task<(Stream stream, string fileName)> DownloadAsStream(
        string protectedToken,
        CancellationToken cancellationToken = default)
    {
        StorageFileDownloadPayload? payload;
        try
        {
            // Unprotect throws CryptographicException for tampered tokens or tokens from another
            // purpose. Any other exception from deserialization falls into the second catch.
            var json = _dataProtector.Unprotect(protectedToken);
            payload = JsonSerializer.Deserialize<StorageFileDownloadPayload>(json);
        }
        catch (System.Security.Cryptography.CryptographicException ex)
        {
            logger.LogError(ex, "Failed to decrypt payload while downloading file");
            throw new AccessDeniedException();
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to deserialize payload while downloading file");
            throw new AccessDeniedException();
        }

        // Rejects payloads that are missing data or have expired. For example, a token created at
        // noon UTC is refused after noon UTC the following day.
        if (payload == null
            || payload.FileId == Guid.Empty
            || string.IsNullOrWhiteSpace(payload.UserId)
            || payload.ExpiredAt < DateTime.UtcNow)
        {
            throw new AccessDeniedException();
        }

        // The user named inside the token must still exist at download time, not only when the
        // token was issued.
        await EnsureUserIsExists(payload.UserId);

        var entity = await dbContext.StorageFiles
            .Select(p => new
            {
                p.Id,
                p.Title,
                p.Extension,
                p.Length,
                p.Alias
            })
            .FirstOrDefaultAsync(p => p.Id == payload.FileId, cancellationToken)
            ?? throw new NotFoundException(localizer["FileNotFound"]);

        var stream = await objectStorage.GetAsStream(entity.Id, cancellationToken);

        // When the extension is blank, the name has no trailing dot: title "notes" with extension
        // "" yields "notes".
        var fileName = string.IsNullOrWhiteSpace(entity.Extension)
            ? entity.Title
            : $"{entity.Title}.{entity.Extension}";

        return (stream, fileName);
    }
    
    /// <summary>
    /// Downloads by id without a token or user check. It logs the Download audit entry itself
    /// before reading the bytes.
    /// </summary>
    public async Task<(byte[] fileContent, string fileName)> DownloadAsBytes(
        Guid fileId,
        CancellationToken cancellationToken = default)
    {
        var entity = await dbContext.StorageFiles
            .Select(p => new
            {
                p.Id,
                p.Title,
                p.Extension,
                p.Length,
                p.Alias
            })
            .FirstOrDefaultAsync(p => p.Id == fileId, cancellationToken)
            ?? throw new NotFoundException(localizer["FileNotFound"]);

        await securityAuditService.LogInfo(new SecurityLogArguments<LoggableAction>
        {
            Action = LoggableAction.Download,
            ActionResult = AuditOperationResult.Success,
            Resource = nameof(StorageFile),
            ResourceId = entity.Id.ToString(),
            Message = GenerateAuditMessage(entity.Title, entity.Extension, entity.Length),
            Payload = new { entity.Alias }
        }, cancellationToken);

        var content = await objectStorage.GetAsBytes(entity.Id, cancellationToken);

        // Unlike DownloadAsStream, the dot is always added here, so an empty extension gives a
        // name like "notes.".
        return (content, $"{entity.Title}.{entity.Extension}");
    }


    /// <summary>
    /// Only the alias can change. A blank alias is rejected before any lookup, and the audit entry
    /// records both the previous and the new value.
    /// </summary>
    public async Task Update(
        Guid fileId,
        StorageFileUpdateDto dto,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(dto.Alias))
        {
            throw new BusinessValidationException(localizer["AliasIsRequired"]);
        }

        var entity = await dbContext.StorageFiles.FirstOrDefaultAsync(p => p.Id == fileId, cancellationToken)
            ?? throw new NotFoundException(localizer["FileNotFound"]);

        // The uniqueness check runs before the change, with the file's own id excluded so that
        // re-saving the same alias passes.
        await EnsureUniqueAlias(entity.Id, dto.Alias, cancellationToken);

        var prevAlias = entity.Alias;

        entity.Alias = dto.Alias;
        await dbContext.SaveChangesAsync(cancellationToken);

        await securityAuditService.LogInfo(
            new SecurityLogArguments<LoggableAction>
            {
                Action = LoggableAction.Update,
                ActionResult = AuditOperationResult.Success,
                Resource = nameof(StorageFile),
                ResourceId = entity.Id.ToString(),
                Message = GenerateAuditMessage(entity.Title, entity.Extension, entity.Length),
                CurrentValue = new { dto.Alias },
                PreviousValue = new { Alias = prevAlias }
            }, cancellationToken);
    }

    /// <summary>
    /// Throws when another file already uses the alias. Aliases that are null or whitespace are
    /// never treated as a conflict.
    /// </summary>
    private async Task EnsureUniqueAlias(Guid id, string? alias, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(alias))
        {
            return;
        }

        var conflict = await dbContext.StorageFiles.AnyAsync(
            p => p.Id != id && p.Alias == alias,
            cancellationToken);

        if (conflict)
        {
            throw new BusinessValidationException(localizer["AliasAlreadyExist"]);
        }
    }

    /// <summary>
    /// Soft-deletes the requested files for the given user. Each id that was not found gets a
    /// failed audit warning, and each found file gets a success entry before it is marked.
    /// </summary>
    public async Task Delete(
        string userId,
        Guid[] fileIds,
        CancellationToken cancellationToken = default)
    {
        var storageFiles = await dbContext.StorageFiles
            .Where(file => fileIds.Contains(file.Id))
            .ToArrayAsync(cancellationToken);

        // For example, with ids [A, B] and only A found in the database, B is logged as a failed
        // delete and only A is marked and removed.
        var missedFilesIds = fileIds.Where(
            p => !storageFiles.Any(c => c.Id == p)).ToArray();

        foreach (var missId in missedFilesIds)
        {
            await securityAuditService.LogWarning(new SecurityLogArguments<LoggableAction>
            {
                Action = LoggableAction.Delete,
                ActionResult = AuditOperationResult.Failed,
                Resource = nameof(StorageFile),
                Message = $"File id - {missId}"
            }, cancellationToken);
        }

        foreach (var file in storageFiles)
        {
            await securityAuditService.LogInfo(new SecurityLogArguments<LoggableAction>
            {
                Action = LoggableAction.Delete,
                ActionResult = AuditOperationResult.Success,
                Resource = nameof(StorageFile),
                ResourceId = file.Id.ToString(),
                Message = GenerateAuditMessage(file.Title, file.Extension, file.Length)
            }, cancellationToken);

            file.MarkDelete(userId);
        }

        // Rows are saved before their objects are removed from storage. Duplicate ids in the input
        // produce only one row, because the query uses Contains.
        await dbContext.SaveChangesAsync(cancellationToken);

        await objectStorage.RemoveRange(storageFiles.Select(p => p.Id).ToArray(), cancellationToken);
    }

    /// <summary>
    /// Deletes files on behalf of the system without audit entries and returns how many rows were
    /// found and marked. It returns 0 for empty input or when none of the ids exist.
    /// </summary>
    public async Task<int> DeleteSystemFiles(
        IReadOnlyCollection<Guid> fileIds,
        CancellationToken cancellationToken = default)
    {
        if (fileIds.Count == 0)
        {
            return 0;
        }

        var storageFiles = await dbContext.StorageFiles
            .Where(file => fileIds.Contains(file.Id))
            .ToArrayAsync(cancellationToken);

        if (storageFiles.Length == 0)
        {
            return 0;
        }

        foreach (var file in storageFiles)
        {
            file.MarkDelete(SystemDeleteUserId);
        }

        var storageFileIds = storageFiles.Select(file => file.Id).ToArray();
        // Here the objects are removed before the marks are saved, which is the reverse of the
        // order used in Delete.
        await objectStorage.RemoveRange(storageFileIds, cancellationToken);
        await dbContext.SaveChangesAsync(cancellationToken);

        return storageFiles.Length;
    }

    /// <summary>
    /// Returns one entry per requested file that exists, listing the map elements that reference
    /// it. Files with no references get an empty array, and ids with no file row are left out.
    /// </summary>
    public async Task<IReadOnlyCollection<StorageFileUsageDto>> Usage(
        Guid[] fileIds,
        CancellationToken cancellationToken = default)
    {
        var files = await dbContext.StorageFiles
            .AsNoTracking()
            .Where(file => fileIds.Contains(file.Id))
            .Select(file => new
            {
                file.Id,
                file.Title,
                file.Extension
            })
            .ToArrayAsync(cancellationToken);

        var elementsByFile = await GetFileUsageElementsAsync(fileIds, cancellationToken);

        return files
            .Select(file => new StorageFileUsageDto(
                file.Id,
                file.Title,
                file.Extension,
                elementsByFile.TryGetValue(file.Id, out var elements) ? elements : []))
            .ToArray();
    }

    /// <summary>
    /// Maps each file id to the elements that reference it. Candidate rows are narrowed on the
    /// server by a text match, then confirmed in memory against the parsed NodePropertyState file
    /// entities.
    /// </summary>
    private async Task<Dictionary<Guid, StorageFileUsageElementDto[]>> GetFileUsageElementsAsync(
        Guid[] fileIds,
        CancellationToken cancellationToken)
    {
        // Each id becomes a LIKE pattern such as "%<guid>%". The array is passed to the SQL
        // through the interpolated FromSql string as a parameter, not as inline text.
        var jsonPatterns = fileIds
            .Select(id => $"%{id}%")
            .ToArray();

        // Use raw SQL to perform server-side JSONB substring search instead of loading all rows into memory
        var anyProperties = await dbContext.AnalyticEffectivePropertyValues
            .FromSql($$"""
                SELECT * FROM "BusinessKit"."AnalyticEffectivePropertyValues"
                WHERE "Properties"::text ILIKE ANY({{jsonPatterns}})
                """)
            .AsNoTracking()
            .ToListAsync(cancellationToken);

        // The text match can hit a Guid that appears anywhere in the JSON. Only file entities
        // whose Id is in the requested set count, and Distinct collapses repeated references
        // within the same element.
        var requestedFileIds = fileIds.ToHashSet();
        var hits = anyProperties
            .SelectMany(value => value.Properties
                .OfType<NodePropertyState>()
                .SelectMany(property => property.FileEntities ?? [])
                .Where(file => requestedFileIds.Contains(file.Id))
                .Select(file => (
                    file.Id,
                    value.MapId,
                    value.BranchId,
                    value.ElementId)))
            .Distinct()
            .ToList();

        // Returning early avoids the map and title queries when nothing refers to the files.
        if (hits.Count == 0)
        {
            return new Dictionary<Guid, StorageFileUsageElementDto[]>();
        }

        // Maps are loaded once per distinct map id and keyed by Id for lookups while the result is
        // grouped.
        var mapIds = hits.Select(hit => hit.MapId).Distinct().ToList();
        var maps = await dbContext.Maps
            .AsNoTracking()
            .Where(map => mapIds.Contains(map.Id))
            .Select(map => new StorageFileUsageMapDto(map.Id, map.Title, map.Identifier))
            .ToDictionaryAsync(map => map.Id, cancellationToken);
        var elementTitles = await GetElementTitlesAsync(mapIds, cancellationToken);

        // Hits whose map row is missing are dropped, so a file can map to an empty array. An
        // element whose title is not found gets an empty string.
        return hits
            .GroupBy(hit => hit.Id)
            .ToDictionary(
                group => group.Key,
                group => group
                    .Where(hit => maps.ContainsKey(hit.MapId))
                    .Select(hit => new StorageFileUsageElementDto(
                        hit.ElementId,
                        elementTitles.GetValueOrDefault((hit.MapId, hit.BranchId, hit.ElementId), string.Empty),
                        maps[hit.MapId]))
                    .ToArray());
    }

    /// <summary>
    /// Builds a lookup from (map, branch, node id) to the node label, taken from every projection
    /// of the given maps.
    /// </summary>
    private async Task<Dictionary<(Guid MapId, Guid BranchId, Guid ElementId), string>> GetElementTitlesAsync(
        IReadOnlyCollection<Guid> mapIds,
        CancellationToken cancellationToken)
    {
        var mapProjections = await dbContext.MapProjections
            .AsNoTracking()
            .Where(projection => mapIds.Contains(projection.MapId))
            .Select(projection => new
            {
                projection.MapId,
                projection.BranchId,
                projection.Nodes
            })
            .ToListAsync(cancellationToken);

        // When the same key appears more than once, the first title wins. Nodes with no data or no
        // label map to an empty string.
        return mapProjections
            .SelectMany(projection => projection.Nodes.Select(node => new
            {
                Key = (projection.MapId, projection.BranchId, node.Id),
                Title = node.Data?.Label ?? string.Empty
            }))
            .GroupBy(item => item.Key)
            .ToDictionary(group => group.Key, group => group.First().Title);
    }


    /// <summary>
    /// Used space is the sum of Length over the StorageFiles rows this query returns.
    /// </summary>
    private async Task<long> GetStorageCurrentTotalSize(CancellationToken cancellationToken)
    {
        return await dbContext.StorageFiles.SumAsync(p => p.Length, cancellationToken);
    }

    /// <summary>
    /// Runs checks in a fixed order: empty file, size limit, extension, empty name, free capacity,
    /// then duplicate title. Each failure except the empty-name case writes an audit warning before
    /// throwing.
    /// </summary>
    private async Task Validate(string fileName, long length, string? extension, Guid? folderId, CancellationToken cancellationToken)
    {
        if (length == 0)
        {
            const string warningMessage = "Empty file (0 kb)";

            await securityAuditService.LogWarning(new SecurityLogArguments<LoggableAction>
            {
                Action = LoggableAction.Upload,
                ActionResult = AuditOperationResult.Failed,
                Resource = nameof(StorageFile),
                Message = warningMessage,
                Payload = new { File = GenerateAuditMessage(fileName, extension, length) }
            }, cancellationToken);
            throw new BusinessValidationException(warningMessage);
        }

        var storageSetting = systemStaticRulesService.Get();

        // The per-file limit comes from the static rules, while total capacity comes from settings
        // further down.
        if (length > storageSetting.UploadMaxLimitBytes)
        {
            const string warningMessage = "File size exceeds the permitted";

            await securityAuditService.LogWarning(new SecurityLogArguments<LoggableAction>
            {
                Action = LoggableAction.Upload,
                ActionResult = AuditOperationResult.Failed,
                Resource = nameof(StorageFile),
                Message = warningMessage,
                Payload = new { File = GenerateAuditMessage(fileName, extension, length) }
            }, cancellationToken);

            throw new LimitException("File size exceeds the permitted");
        }

        // Matching ignores case and compares the extension with its leading dot, exactly as
        // Path.GetExtension returned it.
        if (string.IsNullOrEmpty(extension) ||
            !storageSetting.AllowedFileExtensions.Contains(extension, StringComparer.OrdinalIgnoreCase))
        {
            const string warningMessage = "The format of the selected file is not supported";

            await securityAuditService.LogWarning(new SecurityLogArguments<LoggableAction>
            {
                Action = LoggableAction.Upload,
                ActionResult = AuditOperationResult.Failed,
                Resource = nameof(StorageFile),
                Message = warningMessage,
                Payload = new { File = GenerateAuditMessage(fileName, extension, length) }
            }, cancellationToken);

            throw new UnsupportedMediaException(localizer["PropertyFileUnsupportedMedia"]);
        }

        if (string.IsNullOrEmpty(fileName))
        {
            throw new BusinessValidationException("fileName is required");
        }

        var currentTotalSize = await GetStorageCurrentTotalSize(cancellationToken);
        var maximumCapacityBytes = await settingsService.GetStorageCapacityBytes(cancellationToken);
        // For example, a capacity of 100 bytes with 120 bytes used gives -20, which is clamped to
        // 0, so any non-empty file is rejected. With 70 bytes used, a 30-byte file fits and a
        // 31-byte file does not.
        var availableSpaceBytes = maximumCapacityBytes - currentTotalSize;

        if (availableSpaceBytes < 0)
        {
            availableSpaceBytes = 0;
        }

        if (length > availableSpaceBytes)
        {
            var warningMessage = $"Not enough free space in file storage. Available: {FormatSizeToHumanReadable(availableSpaceBytes)}";

            await securityAuditService.LogWarning(new SecurityLogArguments<LoggableAction>
            {
                Action = LoggableAction.Upload,
                ActionResult = AuditOperationResult.Failed,
                Resource = nameof(StorageFile),
                Message = warningMessage,
                Payload = new { File = GenerateAuditMessage(fileName, extension, length) }
            }, cancellationToken);

            throw new BusinessValidationException(warningMessage);
        }

        // Duplicates are detected by title and folder only, so "plan.pdf" and "plan.docx" in the
        // same folder conflict.
        var duplicateFileExists = await dbContext.StorageFiles.AnyAsync(
            p => p.Title == fileName && p.FolderId == folderId,
            cancellationToken);

        if (duplicateFileExists)
        {
            const string warningMessage = "A file with this name already exists";

            await securityAuditService.LogWarning(new SecurityLogArguments<LoggableAction>
            {
                Action = LoggableAction.Upload,
                ActionResult = AuditOperationResult.Failed,
                Resource = nameof(StorageFile),
                Message = warningMessage,
                Payload = new { File = GenerateAuditMessage(fileName, extension, length) }
            }, cancellationToken);

            throw new BusinessValidationException(warningMessage);
        }
    }

    /// <summary>
    /// Throws AccessDeniedException when no user has this id. The found user itself is not used.
    /// </summary>
    private async Task EnsureUserIsExists(string userId)
    {
        var user = (await userManager.FindByIdAsync(userId))
                   ?? throw new AccessDeniedException();
    }

    /// <summary>
    /// For title "plan", extension "pdf" and 1536 bytes, this produces "plan.pdf (1.5 KiB)".
    /// </summary>
    private static string GenerateAuditMessage(string title, string? extension, long length)
    {
        var readableFileSize = FormatSizeToHumanReadable(length);

        return $"{title}.{extension} ({readableFileSize})";
    }

    /// <summary>
    /// Units in steps of 1024, ending at TiB. Larger sizes stay expressed in TiB.
    /// </summary>
    private static readonly string[] SIZE_SUFFIXES = ["B", "KiB", "MiB", "GiB", "TiB"];

    private static string FormatSizeToHumanReadable(long length)
    {
        int i = 0;
        double dblSByte = length;

        // Divides by 1024 until the value is below 1024 or the last unit is reached. For example,
        // 1536 becomes 1.5 with i = 1 ("1.5 KiB"), and 0 stays "0 B".
        for (; dblSByte >= 1024 && i < SIZE_SUFFIXES.Length - 1; i++, dblSByte /= 1024)
            ;

        return $"{dblSByte:0.#} {SIZE_SUFFIXES[i]}";
    }

    /// <summary>
    /// Static with a count of one, so within a process only one Upload runs at a time across every
    /// instance of this service.
    /// </summary>
    private static readonly SemaphoreSlim _semaphoreSlim = new(1, 1);
}

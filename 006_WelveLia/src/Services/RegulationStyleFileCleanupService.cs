/*
 * Deletes style files that sit in the regulation export template folders, are older than one day
 * and are not referenced by any regulation template. CleanupOrphanedStyleFiles first collects the
 * folder ids, then the set of referenced style file ids. It then selects the matching storage
 * files, passes their ids to external storage for deletion and logs how many were removed.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Services.ExternalStorage;

namespace WelveLia.Services;

public sealed class RegulationStyleFileCleanupService(
    PSDatabaseContext dbContext,
    IExternalStorageService externalStorage,
    ILogger<RegulationStyleFileCleanupService> logger)
{
    /// <summary>
    /// Files created within the last day are never selected, even when no template points at them.
    /// </summary>
    private static readonly TimeSpan OrphanGracePeriod = TimeSpan.FromDays(1);

    public async Task CleanupOrphanedStyleFiles(CancellationToken cancellationToken = default)
    {
        var threshold = DateTime.UtcNow - OrphanGracePeriod;

        var folderIds = await dbContext.StorageFolders
            .Where(folder => folder.SystemKey == "regulation-export-templates")
            .Select(folder => folder.Id)
            .ToListAsync(cancellationToken);

        if (folderIds.Count == 0)
        {
            return;
        }

        // The ids are loaded into memory and reused as a filter in the next query.
        var referencedFileIds = (await dbContext.RegulationTemplates
                .Where(template => template.StyleFileId.HasValue)
                .Select(template => template.StyleFileId!.Value)
                .ToListAsync(cancellationToken))
            .ToHashSet();

        var orphanedFileIds = await dbContext.StorageFiles
            .Where(file => file.FolderId != null
                           && folderIds.Contains(file.FolderId.Value)
                           && file.DateCreated < threshold
                           && !referencedFileIds.Contains(file.Id))
            .Select(file => file.Id)
            .ToArrayAsync(cancellationToken);

        if (orphanedFileIds.Length == 0)
        {
            return;
        }

        var deleted = await externalStorage.DeleteSystemFiles(orphanedFileIds, cancellationToken);
        logger.LogInformation("Уборка файлов стилей регламента: удалено {DeletedCount} неиспользуемых файлов", deleted);
    }
}

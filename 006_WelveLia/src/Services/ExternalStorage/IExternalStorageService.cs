/*
 * Contract for file storage with folders. It covers listing, capacity statistics, usage lookup,
 * uploads into a folder or a keyed system folder, downloads, metadata updates and deletion.
 * Downloads work in two ways: by file ID to bytes, or by a string token to a stream, where
 * GenerateDownloadToken issues the token for a user and a file.
 */
using Microsoft.AspNetCore.Http;
using WelveLia.ViewModels.Storage;

namespace WelveLia.Services.ExternalStorage;

public interface IExternalStorageService
{
    Task<IReadOnlyCollection<StorageFileGetDto>> GetList(
        CancellationToken cancellationToken = default);

    Task<IReadOnlyCollection<StorageFileGetDto>> GetByFolder(Guid folderId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// System folders are addressed by a string key and a user ID, and they resolve to a folder
    /// Guid.
    /// </summary>
    Task<Guid> GetOrCreateSystemFolder(string systemKey, string userId,
        CancellationToken cancellationToken = default);

    Task<Guid> UploadToSystemFolder(string systemKey, string userId, IFormFile file,
        CancellationToken cancellationToken = default);

    Task<StorageCapacityStatisticsDto> GetCapacityStatistics(
        CancellationToken cancellationToken = default);

    Task<IReadOnlyCollection<StorageFileUsageDto>> Usage(Guid[] fileId,
        CancellationToken cancellationToken = default);

    Task<Guid> Upload(string userId, IFormFile file, Guid? folderId = null,
        CancellationToken cancellationToken = default);

    Task<(Stream stream, string fileName)> DownloadAsStream(string token, CancellationToken cancellationToken = default);

    Task<(byte[] fileContent, string fileName)> DownloadAsBytes(Guid fileId, CancellationToken cancellationToken = default);

    Task<string> GenerateDownloadToken(string userId, Guid fileId, CancellationToken cancellationToken = default);

    Task Update(Guid fileId, StorageFileUpdateDto dto,
        CancellationToken cancellationToken = default);

    Task Delete(string userId, Guid[] fileIds,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Unlike Delete, this takes no user ID and returns an int.
    /// </summary>
    Task<int> DeleteSystemFiles(IReadOnlyCollection<Guid> fileIds,
        CancellationToken cancellationToken = default);
}

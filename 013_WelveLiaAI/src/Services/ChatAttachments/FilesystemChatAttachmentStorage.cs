/*
 * Stores attachment blobs as files under the configured root, with one folder per session and one
 * file per attachment, both named by the GUID's hyphen-free "N" form. WriteAsync returns the
 * relative path, which callers persist and later pass back to ReadAsync, DeleteAsync and
 * ExistsAsync. Those methods resolve it against the same root.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace WelveLia.AI.Services.ChatAttachments;

/// <summary>
/// Filesystem-based write/read/delete через FileStream streaming (CopyToAsync 81920B).
/// Структура: {root}/{sessionId}/{attachmentId}.
/// </summary>
public sealed class FilesystemChatAttachmentStorage(
    IOptions<ChatAttachmentOptions> options,
    ILogger<FilesystemChatAttachmentStorage> logger) : IChatAttachmentStorage
{
    /// <summary>
    /// StorageRoot is captured once, so write and resolve always use the same root for this
    /// instance.
    /// </summary>
    private readonly ChatAttachmentOptions _options = options.Value;

    public async Task<string> WriteAsync(
        Guid sessionId,
        Guid attachmentId,
        Stream content,
        CancellationToken cancellationToken = default)
    {
        var relativePath = BuildRelativePath(sessionId, attachmentId);
        var absolutePath = Path.Combine(_options.StorageRoot, relativePath);

        var directory = Path.GetDirectoryName(absolutePath)
                        ?? throw new InvalidOperationException($"Path '{absolutePath}' не имеет директории");
        // CreateDirectory does nothing if the session folder already exists.
        Directory.CreateDirectory(directory);

        // FileMode.Create overwrites an existing file with the same id. FileShare.None blocks
        // other access while the copy runs. The copy starts from the source stream's current
        // position, so callers must rewind it first.
        await using (var fileStream = new FileStream(
            absolutePath,
            FileMode.Create,
            FileAccess.Write,
            FileShare.None,
            bufferSize: 81920,
            useAsync: true))
        {
            await content.CopyToAsync(fileStream, cancellationToken);
        }

        // The size is read from disk after the file stream is closed, so it reflects the flushed
        // file.
        logger.LogDebug(
            "ChatAttachmentStorage: записан blob {AttachmentId} в {Path} ({Size} bytes)",
            attachmentId,
            relativePath,
            new FileInfo(absolutePath).Length);

        return relativePath;
    }

    /// <summary>
    /// The method is not async, so FileNotFoundException or ArgumentException is thrown directly
    /// from the call rather than through the returned task. The caller owns and must dispose the
    /// returned stream.
    /// </summary>
    public Task<Stream> ReadAsync(string storagePath, CancellationToken cancellationToken = default)
    {
        var absolutePath = ResolveAbsolutePath(storagePath);

        if (!File.Exists(absolutePath))
        {
            throw new FileNotFoundException($"ChatAttachment blob не найден: {storagePath}", absolutePath);
        }

        // FileShare.Read — поддержка multiple concurrent readers.
        Stream stream = new FileStream(
            absolutePath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            bufferSize: 81920,
            useAsync: true);

        return Task.FromResult(stream);
    }

    public Task DeleteAsync(string storagePath, CancellationToken cancellationToken = default)
    {
        var absolutePath = ResolveAbsolutePath(storagePath);

        // A missing file is skipped, so deleting twice does not throw.
        if (File.Exists(absolutePath))
        {
            File.Delete(absolutePath);
            logger.LogDebug("ChatAttachmentStorage: удалён blob {Path}", storagePath);
        }
        return Task.CompletedTask;
    }

    public Task<bool> ExistsAsync(string storagePath, CancellationToken cancellationToken = default)
    {
        return Task.FromResult(File.Exists(ResolveAbsolutePath(storagePath)));
    }

    /// <summary>
    /// storagePath приходит из БД и должен быть relative: absolute path отклоняется,
    /// relative комбинируется с root и нормализуется через GetFullPath.
    /// </summary>
    private string ResolveAbsolutePath(string storagePath)
    {
        if (Path.IsPathRooted(storagePath))
        {
            throw new ArgumentException(
                $"StoragePath должен быть relative, получен absolute: {storagePath}",
                nameof(storagePath));
        }

        // GetFullPath collapses segments such as "a/../b" into a normalized absolute path.
        var combined = Path.Combine(_options.StorageRoot, storagePath);
        var fullPath = Path.GetFullPath(combined);

        return fullPath;
    }

    private static string BuildRelativePath(Guid sessionId, Guid attachmentId)
    {
        // Двухуровневая структура: per-session папка, внутри — файл per attachment.
        return Path.Combine(sessionId.ToString("N"), attachmentId.ToString("N"));
    }
}

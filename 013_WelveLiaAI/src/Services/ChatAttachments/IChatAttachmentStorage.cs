namespace WelveLia.AI.Services.ChatAttachments;

/// <summary>
/// Raw file persistence for chat attachments. Deliberately knows nothing about
/// users — ownership, quotas and size caps live in <see cref="IChatAttachmentService"/>.
/// </summary>
public interface IChatAttachmentStorage
{
    /// <summary>
    /// Persists a new attachment and returns its storage key. The key is opaque
    /// and relative to the storage root — never an absolute path.
    /// </summary>
    Task<string> WriteAsync(
        Guid sessionId,
        Guid attachmentId,
        Stream content,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Throws <see cref="FileNotFoundException"/> when the key does not resolve
    /// to a file; throws <see cref="UnauthorizedAccessException"/> for any key
    /// that tries to escape the root directory.
    /// </summary>
    Task<Stream> ReadAsync(string storagePath, CancellationToken cancellationToken = default);

    /// <summary>No-op when the file is already gone.</summary>
    Task DeleteAsync(string storagePath, CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes the same opaque, root-relative key that WriteAsync returned. A caller can check with
    /// this first instead of catching FileNotFoundException from ReadAsync.
    /// </summary>
    Task<bool> ExistsAsync(string storagePath, CancellationToken cancellationToken = default);
}

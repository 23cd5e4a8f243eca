namespace WelveLia.AI.Services.ChatAttachments;

/// <summary>
/// Business orchestration over <see cref="IChatAttachmentStorage"/> + EF.
/// Enforces per-user ownership on every read/delete, caps file size and
/// per-session attachment count, and keeps the database row and on-disk file
/// consistent (write file first, row second; delete row first, file second).
/// </summary>
public interface IChatAttachmentService
{
    /// <summary>
    /// The file is written before the row is saved. A failure between the two leaves a file with no
    /// row, never a row pointing at a missing file. Size and per-session count caps apply here,
    /// before storage is touched.
    /// </summary>
    Task<ChatAttachmentRef> UploadAsync(
        Guid sessionId,
        Guid userId,
        string fileName,
        string contentType,
        Stream content,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns <c>null</c> when the attachment does not exist OR belongs to a
    /// different user — the caller must not be able to distinguish the two.
    /// </summary>
    Task<ChatAttachmentRef?> GetAsync(
        Guid attachmentId,
        Guid userId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// No-op when the attachment does not exist; throws
    /// <see cref="UnauthorizedAccessException"/> when it belongs to another user.
    /// </summary>
    Task DeleteAsync(
        Guid attachmentId,
        Guid userId,
        CancellationToken cancellationToken = default);
}

/*
 * Records a stored file's title, extension, optional alias, length, optional folder and creator.
 * Deletion is soft: MarkDelete stamps who deleted it and when, and IsDeleted reads that stamp.
 */
namespace WelveLia.Domain.ProcessModeling.Entities;

public class StorageFile
{
    /// <summary>
    /// Required property without default value.
    /// </summary>
    public required string Title { get; init; }

    public required string Extension { get; init; }

    public string? Alias { get; set; }

    public required long Length { get; set; }

    /// <summary>
    /// Gets a fresh Guid when the object is created; only this class or a subclass can set it
    /// otherwise.
    /// </summary>
    public Guid Id { get; protected init; } = Guid.NewGuid();

    public Guid? FolderId { get; set; }

    public StorageFolder? Folder { get; set; }

    public DateTime DateCreated { get; init; } = DateTime.UtcNow;

    public required string CreateUserId { get; init; }

    public DateTime? DeleteDate { get; protected set; }
    public string? DeleteUserId { get; protected set; }

    /// <summary>
    /// Only DeleteUserId is tested, so a DeleteDate without a user id still counts as not deleted.
    /// </summary>
    public bool IsDeleted() => DeleteUserId != null;

    /// <summary>
    /// A repeated call overwrites the earlier user and time.
    /// </summary>
    public void MarkDelete(string userId)
    {
        DeleteUserId = userId;
        DeleteDate = DateTime.UtcNow;
    }
}

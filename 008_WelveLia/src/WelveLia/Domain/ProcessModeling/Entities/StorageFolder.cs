/*
 * Models a folder that can nest under a parent folder through ParentFolderId, with an optional
 * SystemKey and the same soft-delete stamps as stored files.
 */
namespace WelveLia.Domain.ProcessModeling.Entities;

public class StorageFolder
{
    /// <summary>
    /// Required property without default value.
    /// </summary>
    public required string Name { get; set; }

    public Guid Id { get; protected init; } = Guid.NewGuid();

    public Guid? ParentFolderId { get; set; }

    public StorageFolder? ParentFolder { get; set; }

    /// <summary>
    /// Init-only, so a SystemKey cannot be added to or removed from an existing folder.
    /// </summary>
    public string? SystemKey { get; init; }

    public DateTime DateCreated { get; init; } = DateTime.UtcNow;

    public required string CreateUserId { get; init; }

    public DateTime? DeleteDate { get; protected set; }
    public string? DeleteUserId { get; protected set; }

    public bool IsDeleted() => DeleteUserId != null;

    /// <summary>
    /// Sets both stamps together; IsDeleted depends only on the user id part.
    /// </summary>
    public void MarkDelete(string userId)
    {
        DeleteUserId = userId;
        DeleteDate = DateTime.UtcNow;
    }
}

namespace WelveLia.Domain.ProcessModeling.Enums;

/// <summary>
/// Represents the role of a comment author relative to a published version.
/// </summary>
[Flags]
public enum CommentAuthorRole
{
    /// <summary>
    /// No role (user is not related to the published version).
    /// </summary>
    None = 0,

    /// <summary>
    /// User is an editor of the published version.
    /// </summary>
    Editor = 1 << 0,

    /// <summary>
    /// User is an approver of the published version.
    /// </summary>
    Approver = 1 << 1,

    /// <summary>
    /// User is a commenter on the published version.
    /// </summary>
    Commenter = 1 << 2,

    /// <summary>User owns the map.</summary>
    Owner = 1 << 3,

    // No role on the map: the default of a stored comment.
    AdHoc = None
}
